/*
 * EFloat version of the parallel product of a vector and an AunfMatrix, made of a sparse matrix S
 * and a dense block K. Target segment c, of length K.Columns, accumulates operand segment r, of
 * length K.Rows, times K for each nonzero S[r, c]. Work is split into blocks of blockingFactor
 * sparse columns run through ParallelUtil.For, and each block has its own partial views and K
 * operation, so no view is shared across threads. The per-nonzero factor is rounded under the
 * constructor's EContext but is handed to K's operation as a double.
 */
using System;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    class ParallelAunfMatrixOperationsOfHighPrecision :
        IVectorMatrixMultiplyFromLeftOperation<EFloat>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>
    {
        /// <summary>
        /// Number of sparse columns handled by one parallel work item.
        /// </summary>
        private readonly long blockingFactor;
        /// <summary>
        /// Rounding context for the product of the caller's scale and each sparse entry.
        /// </summary>
        private readonly EContext context;

        public ParallelAunfMatrixOperationsOfHighPrecision(long blockingFactor, EContext context)
        {
            this.blockingFactor = blockingFactor;
            this.context = context;
        }

        void IVectorMatrixMultiplyFromLeftOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target)
        {
            // Clears target to Columns and accumulates with factor 1.0, which makes the accumulate
            // a plain product.
            target.Clear(@base.Columns);
            ((IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>)this).Invoke(@base, operand, target, 1.0);
        }

        void IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            var data = (AunfMatrix<EFloat>)@base;
            var aunfSparse = data.SparseMatrix;
            var aunfKronecker = data.KroneckerMatrix;
            // Converted once outside the parallel loop and shared read-only by every block.
            var scale = EFloat.FromDouble(scaleFactor);

            // Ceiling division of the column count. For example, 7 columns and a factor of 3 give
            // 6 / 3 + 1 = 3 blocks.
            long blocksCount = (aunfSparse.Columns - 1) / blockingFactor + 1;
            ParallelUtil.For(0, blocksCount, (block) =>
            {
                // Views are made per work item because SetPartial repositions them, and sharing
                // them would let blocks move each other's windows.
                var flexibleLocalOperand = operand
                    .GetFlexiblePartial(0, operand.Length, 1);
                var flexibleLocalTarget = target
                    .GetFlexiblePartial(0, target.Length, 1);
                // The K operation is fetched once per block for that block's views and reused for
                // each nonzero.
                var localOperation = ((AbstractMatrix<EFloat>)aunfKronecker).OperationContext
                    .GetOperation<IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>>(
                        OperationName.VectorMatrixAccumulateMultiplyFromLeft,
                        aunfKronecker,
                        flexibleLocalOperand,
                        flexibleLocalTarget);

                for (long column = block * blockingFactor, end = System.Math.Min(column + blockingFactor, aunfSparse.Columns); column < end; column++)
                {
                    // Each sparse column owns a distinct target segment, which is why parallel
                    // blocks don't overlap in writes.
                    flexibleLocalTarget.SetPartial(column * aunfKronecker.Columns, aunfKronecker.Columns, 1);
                    for (int j = 0, nonzeroCount = aunfSparse.GetNonzeroCount(column); j < nonzeroCount; j++)
                    {
                        var item = aunfSparse.GetNonzeroElement(column, j);
                        // Item.Key is the nonzero's row in S. It selects which K.Rows-long operand
                        // segment is multiplied.
                        flexibleLocalOperand.SetPartial(item.Key * aunfKronecker.Rows, aunfKronecker.Rows, 1);
                        // The scale product is rounded by the context and then cut to a double,
                        // because K's operation takes a double factor. Precision beyond double in
                        // that factor is lost at this step.
                        localOperation.Invoke(aunfKronecker, flexibleLocalOperand, flexibleLocalTarget, scale.Multiply(aunfSparse[item.Key, column], context).ToDouble());
                    }
                }
            });
        }
    }
}
