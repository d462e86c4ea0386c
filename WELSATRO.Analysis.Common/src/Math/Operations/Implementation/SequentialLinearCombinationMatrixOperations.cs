/*
 * Handles a matrix stored as a weighted sum of terms by delegating to each term's own matrix.
 * Products add every term's product into the target, scaled by its weight times the caller's
 * scale. The non-accumulating forms first clear the target and then accumulate with scale 1.
 * Clearing the matrix removes all its terms, and scaling multiplies the weights in place.
 */
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    public class SequentialLinearCombinationMatrixOperations<T> :
        IVectorMatrixMultiplyFromLeftOperation<T>, IVectorMatrixAccumulateMultiplyFromLeftOperation<T>,
        IVectorMatrixMultiplyFromRightOperation<T>, IVectorMatrixAccumulateMultiplyFromRightOperation<T>,
        IMatrixClearOperation<T>, IMatrixScaleOperation<T>
    {
        #region IVectorMatrixMultiplyFromLeftOperation Implementation

        void IVectorMatrixMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target)
        {
            // The target must be cleared first because the accumulating form only adds to it; with
            // no terms the result stays cleared.
            target.Clear(@base.Columns);
            ((IVectorMatrixAccumulateMultiplyFromLeftOperation<T>)this).Invoke(@base, operand, target, 1);
        }

        #endregion

        #region IVectorMatrixAccumulateMultiplyFromLeftOperation Implementation

        void IVectorMatrixAccumulateMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand,
            IVector<T> target, double scaleFactor)
        {
            var matrix = (ILinearCombinationMatrix<T>)@base;
            for (var i = 0; i < matrix.Terms.Count; i++)
            {
                var term = matrix.Terms[i];
                // Combining the weight and the scale lets each term add its share in one pass
                // without a temporary vector.
                term.Matrix.AccumulateMultiplyFromLeft(operand, target, term.Weight * scaleFactor);
            }
        }

        #endregion

        #region IVectorMatrixMultiplyFromRightOperation Implementation

        void IVectorMatrixMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target)
        {
            // Same pattern as the left product, but the target is cleared for the row count.
            target.Clear(@base.Rows);
            ((IVectorMatrixAccumulateMultiplyFromRightOperation<T>) this).Invoke(@base, operand, target, 1);
        }

        #endregion

        #region IVectorMatrixAccumulateMultiplyFromRightOperation Implementation

        void IVectorMatrixAccumulateMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand,
            IVector<T> target, double scaleFactor)
        {
            {
                var matrix = (ILinearCombinationMatrix<T>)@base;
                for (var i = 0; i < matrix.Terms.Count; i++)
                {
                    var term = matrix.Terms[i];
                    term.Matrix.AccumulateMultiplyFromRight(operand, target, term.Weight * scaleFactor);
                }
            }
        }

        #endregion

        #region IMatrixClearOperation Implementation

        void IMatrixClearOperation<T>.Invoke(IMatrix<T> @base)
        {
            var matrix = (ILinearCombinationMatrix<T>)@base;
            // With an empty term list, the products above add nothing, so the matrix acts as zero.
            matrix.Terms.Clear();
        }

        #endregion

        #region IMatrixScaleOperation Implementation

        void IMatrixScaleOperation<T>.Invoke(IMatrix<T> @base, IMatrix<T> target, double scaleFactor)
        {
            var matrix = (ILinearCombinationMatrix<T>)@base;
            // Only in-place scaling is supported, because the weights belong to this matrix; any
            // other target throws OperationNotSupportedException.
            if ((object)target != matrix) throw new OperationNotSupportedException();
            foreach (var term in matrix.Terms)
            {
                term.Weight *= scaleFactor;
            }
        }

        #endregion
    }
}
