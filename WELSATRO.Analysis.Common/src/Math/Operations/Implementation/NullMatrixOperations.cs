/*
 * Vector-matrix operations for a matrix treated as all zero, for any element type. Plain products
 * clear target to the length of a product, the accumulate variants add nothing and leave target as
 * it was, and the column scalar product returns a fixed value. The operand and the matrix's
 * elements are never read.
 */
using System;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations.Marker;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    class NullMatrixOperations<T> :
        IVectorMatrixMultiplyFromLeftOperation<T>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<T>,
        IVectorMatrixMultiplyFromRightOperation<T>,
        IVectorMatrixAccumulateMultiplyFromRightOperation<T>,
        IVectorMatrixScalarProductWithColumnOperation<T>
    {
        /// <summary>
        /// Value every column scalar product returns. It defaults to default(T), which is 0 for
        /// double.
        /// </summary>
        private readonly T nullValue;

        public NullMatrixOperations(T nullValue = default(T))
        {
            this.nullValue = nullValue;
        }

        void IVectorMatrixMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target)
        {
            // A left product has one entry per matrix column, so target is cleared to Columns.
            target.Clear(@base.Columns);
        }

        /// <summary>
        /// Adding a zero product scaled by any factor leaves target unchanged.
        /// </summary>
        void IVectorMatrixAccumulateMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor)
        { }

        void IVectorMatrixMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target)
        {
            // A right product has one entry per matrix row, so target is cleared to Rows.
            target.Clear(@base.Rows);
        }

        void IVectorMatrixAccumulateMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor)
        { }

        /// <summary>
        /// Returns nullValue whatever the operand and column index are.
        /// </summary>
        T IVectorMatrixScalarProductWithColumnOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, long columnIndex)
        {
            return nullValue;
        }
    }
}
