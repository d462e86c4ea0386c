/*
 * Multiplies a vector by a Kronecker product of factor matrices without ever forming the full
 * product, applying one factor at a time to strided slices of the vector. Left products (row
 * vector times matrix) walk the factors from first to last, and right products (matrix times
 * column vector) walk them from last to first. Each pass writes into the other of two per-thread
 * buffers, and the two then swap roles. Buffer length is computed beforehand as the largest
 * intermediate vector any pass produces. The plain and accumulating entry points differ only in
 * whether the final slice is copied into the target or added to it with a scale factor.
 */
using System;
using System.Linq;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    public abstract class SequentialKroneckerMatrixOperations<T> :
        IVectorMatrixMultiplyFromLeftOperation<T>, IVectorMatrixAccumulateMultiplyFromLeftOperation<T>,
        IVectorMatrixMultiplyFromRightOperation<T>, IVectorMatrixAccumulateMultiplyFromRightOperation<T>
    {
        #region IVectorMatrixMultiplyFromLeftOperation Implementation
        
        void IVectorMatrixMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target)
        {
            // The buffers must be sized before MultiplyFromLeftWithBuffers runs, since it writes
            // into both of them.
            var matrix = (IKroneckerMatrix<T>)@base;
            AllocateBuffers(GetLeftResultLength(matrix));
            var expansionMatrix = MultiplyFromLeftWithBuffers(matrix, operand,
                buffers[0].Buffer, buffers[1].Buffer, buffers[0].Partial, buffers[1].Partial);
            // The returned buffer can be longer than the result, so only its first Columns entries
            // are copied.
            Vectors.Set(target, expansionMatrix.GetPartial(0L, matrix.Columns, 1));
        }

        #endregion

        #region IVectorMatrixAccumulateMultiplyFromLeftOperation Implementation

        void IVectorMatrixAccumulateMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand,
            IVector<T> target, double scaleFactor)
        {
            var matrix = (IKroneckerMatrix<T>)@base;
            AllocateBuffers(GetLeftResultLength(matrix));
            // This is the same pass as the plain left product, but the first Columns entries are
            // added to target scaled by scaleFactor instead of overwriting it.
            MultiplyFromLeftWithBuffers(matrix, operand,
                buffers[0].Buffer, buffers[1].Buffer, buffers[0].Partial, buffers[1].Partial)
                .GetPartial(0L, matrix.Columns, 1).Accumulate(target, scaleFactor);
        }

        #endregion

        #region IVectorMatrixMultiplyFromRightOperation Implementation

        void IVectorMatrixMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target)
        {
            var matrix = (IKroneckerMatrix<T>)@base;
            AllocateBuffers(GetRightResultLength(matrix));
            // Right products pass no ready-made partial views; MultiplyFromRightWithBuffers
            // creates its own over the two buffers.
            var result = MultiplyFromRightWithBuffers(matrix, operand, buffers[0].Buffer, buffers[1].Buffer);
            // Only the first Rows entries of the buffer hold the result.
            Vectors.Set(target, result.GetPartial(0L, matrix.Rows, 1));
        }

        #endregion

        #region IVectorMatrixAccumulateMultiplyFromRightOperation Implementation

        void IVectorMatrixAccumulateMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor)
        {
            var matrix = (IKroneckerMatrix<T>)@base;
            AllocateBuffers(GetRightResultLength(matrix));
            MultiplyFromRightWithBuffers(matrix, operand, buffers[0].Buffer, buffers[1].Buffer).
                GetPartial(0L, matrix.Rows, 1).Accumulate(target, scaleFactor);
        }

        #endregion

        #region Auxiliary methods

        /// <summary>
        /// Each thread gets its own pair of work buffers, shared by all instances for the same T
        /// and reused across calls, so threads do not overwrite each other's intermediates. The
        /// field starts null on each thread, hence the lazy creation in AllocateBuffers.
        /// </summary>
        [ThreadStatic]
        private static BufferHolder<T>[] buffers = null;

        static private void AllocateBuffers(long length)
        {
            if (buffers == null)
            {
                buffers = new BufferHolder<T>[] { new BufferHolder<T>(), new BufferHolder<T>() };
            }
            // Both buffers get the same length because the passes alternate between them.
            buffers[0].Allocate(length);
            buffers[1].Allocate(length);
        }

        /// <summary>
        /// Returns the largest vector length seen during a left product. The input length is the
        /// product of all factor row counts, and each factor in turn swaps its row count for its
        /// column count. For factors 2x3 then 4x5 the lengths are 8, 12 and 15, giving 15.
        /// </summary>
        static long GetLeftResultLength(IKroneckerMatrix<T> matrix)
        {
            var factors = matrix.Factors;
            var length = 1L;
            for (int i = 0; i < factors.Count; i++)
            {
                length *= factors[i].Rows;
            }
            var result = length;
            for (int i = 0; i < factors.Count; i++)
            {
                var factor = factors[i];
                // Dividing before multiplying is exact because length still contains this factor's
                // row count.
                length = length / factor.Rows * factor.Columns;
                if (result < length)
                {
                    result = length;
                }
            }
            return result;
        }

        /// <summary>
        /// Mirrors GetLeftResultLength for right products: it starts from the product of column
        /// counts and, from the last factor back, swaps each column count for the row count. For
        /// factors 2x3 then 4x5 the lengths are 15, 12 and 8, giving 15.
        /// </summary>
        static long GetRightResultLength(IKroneckerMatrix<T> matrix)
        {
            var length = matrix.Factors.Select(m => m.Columns).Aggregate(1L, (agg, curr) => agg * curr);
            var result = length;
            foreach (var factor in matrix.Factors.Reverse())
            {
                length = length / factor.Columns * factor.Rows;
                if (result < length)
                {
                    result = length;
                }
            }
            return result;
        }

        /// <summary>
        /// Treats the vector as a multi-index with one digit per factor. Before factor k is
        /// applied, earlier digits already range over their column counts (iLeftBlock) and later
        /// ones still range over their row counts (lcmRows).
        /// </summary>
        private IVector<T> MultiplyFromLeftWithBuffers(IKroneckerMatrix<T> matrix, IVector<T> leftOperand, IVector<T> buf1, IVector<T> buf2, IFlexiblePartialVector<T> partial1, IFlexiblePartialVector<T> partial2)
        {
            var source = buf1;
            var target = buf2;
            var vectorSource = partial1;
            var vectorTarget = partial2;
            // The passes read and write through partial1 and partial2, which are swapped in step
            // with buf1 and buf2.
            Vectors.Set(source, leftOperand);
            long iLeftBlock = 1;
            var lcmRows = 1L;
            // lcmRows starts as the product of the row counts of every factor after the first.
            for (int matrixIndex = 1; matrixIndex < matrix.Factors.Count; matrixIndex++)
            {
                lcmRows *= matrix.Factors[matrixIndex].Rows;
            }
            var operationContext = ((AbstractMatrix<T>)matrix).OperationContext;
            for (int matrixIndex = 0; matrixIndex < matrix.Factors.Count; matrixIndex++)
            {
                var factor = matrix.Factors[matrixIndex];
                // Identity factors are skipped without a swap because applying them leaves the
                // data unchanged, but they still advance iLeftBlock.
                if (!factor.IsIdentity)
                {
                    MultiplyFromLeftInnerLoop(factor, operationContext, vectorSource, vectorTarget, iLeftBlock, lcmRows);
                    var tmp = target;
                    target = source;
                    source = tmp;
                    var tmp2 = vectorTarget;
                    vectorTarget = vectorSource;
                    vectorSource = tmp2;
                }
                iLeftBlock *= factor.Columns;
                // After the last factor there is no next row count to remove.
                if (matrixIndex != matrix.Factors.Count - 1)
                {
                    lcmRows /= matrix.Factors[matrixIndex + 1].Rows;
                }
            }
            // After each swap, source names the buffer just written, so it holds the result; with
            // only identity factors it is the copied operand.
            return source;
        }

        /// <summary>
        /// Applies factor to iLeft consecutive blocks. Each of the iRight interleaved fibres in a
        /// block, taken with stride iRight, is multiplied into the matching target fibre. With
        /// factors 2x3 and 4x5, the first pass has iLeft 1 and iRight 4: source fibres start at 0
        /// to 3 with 2 entries each, and target fibres have 3 entries, filling 12.
        /// </summary>
        private void MultiplyFromLeftInnerLoop(IMatrix<T> factor, OperationContext operationContext, IFlexiblePartialVector<T> sourcePartial, IFlexiblePartialVector<T> targetPartial, long iLeft, long iRight)
        {
            var factorRows = factor.Rows;
            var factorColumns = factor.Columns;
            var sourceOffset = 0L;
            var targetOffset = 0L;

            // The operation is looked up once per factor and reused for every fibre.
            var multiply = operationContext
                .GetOperation<IVectorMatrixMultiplyFromLeftOperation<T>>(
                OperationName.VectorMatrixMultiplyFromLeft, factor, sourcePartial, targetPartial);

            for (long i = 0L; i < iLeft; ++i)
            {
                for (long j = 0; j < iRight; ++j)
                {
                    // The same two partial objects are repositioned for each fibre instead of
                    // creating new views.
                    sourcePartial.SetPartial(sourceOffset + j, factorRows, iRight);
                    targetPartial.SetPartial(targetOffset + j, factorColumns, iRight);

                    multiply.Invoke(factor, sourcePartial, targetPartial);
                }
                sourceOffset += factorRows * iRight;
                targetOffset += factorColumns * iRight;
            }
        }

        /// <summary>
        /// Right counterpart of MultiplyFromLeftWithBuffers, applying factors from last to first.
        /// iRightBlock is the product of the row counts of factors already applied, and lcmColumns
        /// is the product of the column counts of factors still before this one.
        /// </summary>
        private IVector<T> MultiplyFromRightWithBuffers(IKroneckerMatrix<T> matrix, IVector<T> rightOperand,
            IVector<T> buf1, IVector<T> buf2)
        {
            var source = buf1;
            var target = buf2;
            var vectorSource = source.GetFlexiblePartial(0L, source.Length, 1L);
            var vectorTarget = target.GetFlexiblePartial(0L, target.Length, 1L);

            Vectors.Set(source, rightOperand);
            var iRightBlock = 1L;
            // Product of the column counts of every factor but the last.
            var lcmColumns = matrix.Factors.Reverse().Skip(1).Select(m => m.Columns)
                .Aggregate(1L, (agg, curr) => agg*curr);

            var clearOperation = ((AbstractVector<T>)source).OperationContext
                .GetOperation<IVectorClearOperation<T>>(OperationName.VectorClear, source);

            var operationContext = ((AbstractMatrix<T>)matrix).OperationContext;
            for (int matrixIndex = matrix.Factors.Count - 1; matrixIndex >= 0; matrixIndex--)
            {
                var factor = matrix.Factors[matrixIndex];
                if (!factor.IsIdentity)
                {
                    var sourceOffset = 0L;
                    var targetOffset = 0L;

                    var multiply = operationContext
                        .GetOperation<IVectorMatrixAccumulateMultiplyFromRightOperation<T>>(
                            OperationName.VectorMatrixAccumulateMultiplyFromRight, factor, vectorSource, vectorTarget);

                    // The factor operation only accumulates, so the target buffer is cleared
                    // first; otherwise values from an earlier pass would remain in it.
                    clearOperation.Invoke(target);

                    for (var iDown = 0L; iDown < lcmColumns; ++iDown)
                    {
                        for (var j = 0L; j < iRightBlock; ++j)
                        {
                            vectorSource.SetPartial(sourceOffset + j, factor.Columns, iRightBlock);
                            vectorTarget.SetPartial(targetOffset + j, factor.Rows, iRightBlock);

                            // A scale of 1 turns the accumulation into a plain product into the
                            // cleared slice.
                            multiply.Invoke(factor, vectorSource, vectorTarget, 1);
                        }
                        sourceOffset += factor.Columns * iRightBlock;
                        targetOffset += factor.Rows * iRightBlock;
                    }

                    var tmp = target;
                    target = source;
                    source = tmp;
                    var tmp2 = vectorTarget;
                    vectorTarget = vectorSource;
                    vectorSource = tmp2;
                }
                iRightBlock *= factor.Rows;

                if (matrixIndex != 0)
                {
                    // Removes the column count of the next factor to be processed.
                    lcmColumns = lcmColumns / matrix.Factors[matrixIndex - 1].Columns;
                }
            }
            return source;
        }

        #endregion

        #region Cleanup

        /// <summary>
        /// There is no state to release here; the per-thread buffers stay allocated.
        /// </summary>
        public void Cleanup()
        {
        }

        #endregion
    }
}
