/*
 * Multiplies a vector from the left by an AunfMatrix made of a sparse matrix S and a dense block
 * K. Target segment c, of length K.Columns, gains, for each nonzero S[r, c], operand segment r, of
 * length K.Rows, times K scaled by S[r, c]. S's columns are split into blocks of blockingFactor
 * that ParallelUtil.For runs concurrently. Each block writes only its own columns' target segments
 * and builds its own partial views and K operation, so blocks share no mutable view.
 */
using System;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Math.Operations.Marker;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    unsafe class ParallelAunfMatrixOperationsOfDouble :
        IVectorMatrixMultiplyFromLeftOperation<double>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<double>
    {
        /// <summary>
        /// Number of sparse columns handled by one parallel work item.
        /// </summary>
        private readonly long blockingFactor;

        public ParallelAunfMatrixOperationsOfDouble(long blockingFactor)
        {
            this.blockingFactor = blockingFactor;
        }

        void IVectorMatrixMultiplyFromLeftOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand, IVector<double> target)
        {
            // The plain product is a clear to Columns followed by an accumulate with factor 1.0.
            target.Clear(@base.Columns);
            ((IVectorMatrixAccumulateMultiplyFromLeftOperation<double>)this).Invoke(@base, operand, target, 1.0);
        }

        void IVectorMatrixAccumulateMultiplyFromLeftOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand, IVector<double> target, double scaleFactor)
        {
            var data = (AunfMatrix<double>)@base;
            var aunfSparse = data.SparseMatrix;
            var aunfKronecker = data.KroneckerMatrix;

            // Rounds up. With 10 columns and a factor of 4 there are 9 / 4 + 1 = 3 blocks covering
            // columns 0-3, 4-7 and 8-9. With 0 columns, -1 / 4 is 0 in C#, so one block runs with
            // an empty column loop.
            long blocksCount = (aunfSparse.Columns - 1) / blockingFactor + 1;
            ParallelUtil.For(0, blocksCount, (block) =>
            {
                // Each work item gets its own views over the full vectors. SetPartial moves them
                // below, so a shared view would race between threads.
                var flexibleLocalOperand = operand
                    .GetFlexiblePartial(0, operand.Length, 1);
                var flexibleLocalTarget = target
                    .GetFlexiblePartial(0, target.Length, 1);
                // Looked up once per block for K and this block's views, then reused for every
                // nonzero in the block.
                var localOperation = ((AbstractMatrix<double>)aunfKronecker).OperationContext
                    .GetOperation<IVectorMatrixAccumulateMultiplyFromLeftOperation<double>>(
                        OperationName.VectorMatrixAccumulateMultiplyFromLeft,
                        aunfKronecker,
                        flexibleLocalOperand,
                        flexibleLocalTarget);

                for (long column = block * blockingFactor, end = System.Math.Min(column + blockingFactor, aunfSparse.Columns); column < end; column++)
                {
                    // Aims the target view at column's segment. Example: K with 3 columns and
                    // column 2 give elements 6 to 8.
                    flexibleLocalTarget.SetPartial(column * aunfKronecker.Columns, aunfKronecker.Columns, 1);
                    for (int j = 0, nonzeroCount = aunfSparse.GetNonzeroCount(column); j < nonzeroCount; j++)
                    {
                        var item = aunfSparse.GetNonzeroElement(column, j);
                        // Aims the operand view at the segment for the nonzero's row, item.Key.
                        // Example: K with 2 rows and row 1 give elements 2 and 3.
                        flexibleLocalOperand.SetPartial(item.Key * aunfKronecker.Rows, aunfKronecker.Rows, 1);
                        // The caller's factor times the sparse entry scales this block product, so
                        // every nonzero in the column adds into the same target segment.
                        localOperation.Invoke(aunfKronecker, flexibleLocalOperand, flexibleLocalTarget, scaleFactor * aunfSparse[item.Key, column]);
                    }
                }
            });
        }
    }
}
