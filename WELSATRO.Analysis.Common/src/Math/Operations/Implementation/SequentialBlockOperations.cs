/*
 * Carries out vector and matrix operations on block-partitioned values by looping over the blocks
 * and calling each block's own operation. Every method casts @base to a block vector or block
 * matrix and copies its block lengths. It then partitions operand with Split and target with
 * WeakSplit using those same lengths, so the layout of @base decides the partition for all
 * arguments. The non-accumulating vector-matrix products clear the target range first and then
 * reuse the accumulating form with a scale of 1. Blocks are visited in index order within one loop
 * on the calling thread.
 */
using System.Linq;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation {
    /// <summary>
    /// Every interface is implemented explicitly, so these methods are reachable only through an
    /// interface reference, which is why the multiply methods cast this before calling their
    /// accumulating counterparts.
    /// </summary>
    internal class SequentialBlockOperations<T> : IVectorAddOperation<T>, IVectorScaleOperation<T>,
                                                   IVectorAccumulateOperation<T>,
                                                   IVectorElementwiseMultiplyOperation<T>,
                                                   IVectorAccumulateElementwiseMultiplyOperation<T>,
                                                   IVectorClearOperation<T>, IVectorClearFirstNOperation<T>,
                                                   IMatrixAddOperation<T>, IMatrixScaleOperation<T>,
                                                   IMatrixAccumulateOperation<T>, IMatrixClearOperation<T>,
                                                   IVectorMatrixMultiplyFromLeftOperation<T>,
                                                   IVectorMatrixAccumulateMultiplyFromLeftOperation<T>,
                                                   IVectorMatrixMultiplyFromRightOperation<T>,
                                                   IVectorMatrixAccumulateMultiplyFromRightOperation<T> {

        /// <summary>
        /// Calls Add on each block pair with the same scaleFactor. For example, base block lengths
        /// [3, 2] split operand and target into blocks of 3 and 2 entries, and block i of base is
        /// combined only with block i of the others.
        /// </summary>
        void IVectorAddOperation<T>.Invoke(IVector<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor) {

            var blockBase = (IBlockVector<T>)@base;
            // Copied to an array once, so the same lengths drive the split and the loop bound.
            var blockLengths = blockBase.BlockLengths.ToArray();

            IBlockVector<T> blockOperand = operand.Split(blockLengths);
            IBlockVector<T> blockTarget = target.WeakSplit(blockLengths);
            for (int i = 0; i < blockLengths.Length; i++) {
                blockBase.GetBlock(i).Add(blockOperand.GetBlock(i), blockTarget.GetBlock(i), scaleFactor);
            }
        }

        void IVectorScaleOperation<T>.Invoke(IVector<T> @base, IVector<T> target, double scaleFactor) {

            var blockBase = (IBlockVector<T>)@base;
            var blockLengths = blockBase.BlockLengths.ToArray();

            IBlockVector<T> blockTarget = target.WeakSplit(blockLengths);
            for (int i = 0; i < blockLengths.Length; i++) {
                blockBase.GetBlock(i).Scale(scaleFactor, blockTarget.GetBlock(i));
            }
        }

        void IVectorAccumulateOperation<T>.Invoke(IVector<T> @base, IVector<T> target, double scaleFactor) {

            var blockBase = (IBlockVector<T>)@base;
            var blockLengths = blockBase.BlockLengths.ToArray();

            IBlockVector<T> blockTarget = target.WeakSplit(blockLengths);
            for (int i = 0; i < blockLengths.Length; i++) {
                blockBase.GetBlock(i).Accumulate(blockTarget.GetBlock(i), scaleFactor);
            }
        }

        void IVectorElementwiseMultiplyOperation<T>.Invoke(IVector<T> @base, IVector<T> operand, IVector<T> target) {

            var blockBase = (IBlockVector<T>)@base;
            var blockLengths = blockBase.BlockLengths.ToArray();

            IBlockVector<T> blockOperand = operand.Split(blockLengths);
            IBlockVector<T> blockTarget = target.WeakSplit(blockLengths);
            for (int i = 0; i < blockLengths.Length; i++) {
                blockBase.GetBlock(i).ElementwiseMultiply(blockOperand.GetBlock(i), blockTarget.GetBlock(i));
            }
        }

        void IVectorAccumulateElementwiseMultiplyOperation<T>.Invoke(IVector<T> @base, IVector<T> operand,
                                                                      IVector<T> target, double scaleFactor) {

            var blockBase = (IBlockVector<T>)@base;
            var blockLengths = blockBase.BlockLengths.ToArray();

            IBlockVector<T> blockOperand = operand.Split(blockLengths);
            IBlockVector<T> blockTarget = target.WeakSplit(blockLengths);
            for (int i = 0; i < blockLengths.Length; i++) {
                blockBase.GetBlock(i).AccumulateElementwiseMultiply(blockOperand.GetBlock(i),
                                                                     blockTarget.GetBlock(i), scaleFactor);
            }
        }

        /// <summary>
        /// Clears every block in turn; the number of blocks comes from BlockLengths.Count.
        /// </summary>
        void IVectorClearOperation<T>.Invoke(IVector<T> @base) {

            var blockBase = (IBlockVector<T>)@base;
            for (int i = 0; i < blockBase.BlockLengths.Count; i++) {
                blockBase.GetBlock(i).Clear();
            }
        }

        /// <summary>
        /// Clears only the first length entries across block boundaries. With blocks [3, 4, 2] and
        /// length 5, block 0 ends at 3 &lt;= 5 and is cleared whole, then block 1 would end at 7
        /// &gt; 5, so only its first 5 - 3 = 2 entries are cleared. A length of 0 clears nothing,
        /// and a length at or beyond the total clears every block.
        /// </summary>
        void IVectorClearFirstNOperation<T>.Invoke(IVector<T> @base, long length) {

            var blockBase = (IBlockVector<T>)@base;
            long blockStart = 0;
            for (int i = 0; i < blockBase.BlockLengths.Count && blockStart < length; i++) {
                IVector<T> block = blockBase.GetBlock(i);
                // Using <= means a block ending exactly at length is cleared whole; the blockStart
                // < length test then stops the loop before the next block.
                if (blockStart + block.Length <= length) {
                    // current entire block is within length
                    block.Clear();
                    blockStart += block.Length;
                }
                else {
                    // current block is partially within length
                    block.Clear(length - blockStart);
                    // Later blocks all start past length, so nothing more is cleared.
                    break;
                }
            }
        }

        void IMatrixAddOperation<T>.Invoke(IMatrix<T> @base, IMatrix<T> operand, IMatrix<T> target,
                                            double scaleFactor) {

            var blockBase = (IBlockMatrix<T>)@base;
            var rowBlockLengths = blockBase.RowBlockLengths.ToArray();
            var columnBlockLengths = blockBase.ColumnBlockLengths.ToArray();

            IBlockMatrix<T> blockOperand = operand.Split(rowBlockLengths, columnBlockLengths);
            IBlockMatrix<T> blockTarget = target.WeakSplit(rowBlockLengths, columnBlockLengths);
            for (int i = 0; i < rowBlockLengths.Length; i++) {
                for (int j = 0; j < columnBlockLengths.Length; j++) {
                    blockBase.GetBlock(i, j).Add(blockOperand.GetBlock(i, j), blockTarget.GetBlock(i, j), scaleFactor);
                }
            }
        }

        void IMatrixScaleOperation<T>.Invoke(IMatrix<T> @base, IMatrix<T> target, double scaleFactor) {

            var blockBase = (IBlockMatrix<T>)@base;
            var rowBlockLengths = blockBase.RowBlockLengths.ToArray();
            var columnBlockLengths = blockBase.ColumnBlockLengths.ToArray();

            IBlockMatrix<T> blockTarget = target.WeakSplit(rowBlockLengths, columnBlockLengths);
            for (int i = 0; i < rowBlockLengths.Length; i++) {
                for (int j = 0; j < columnBlockLengths.Length; j++) {
                    blockBase.GetBlock(i, j).Scale(scaleFactor, blockTarget.GetBlock(i, j));
                }
            }
        }

        void IMatrixAccumulateOperation<T>.Invoke(IMatrix<T> @base, IMatrix<T> target, double scaleFactor) {

            var blockBase = (IBlockMatrix<T>)@base;
            var rowBlockLengths = blockBase.RowBlockLengths.ToArray();
            var columnBlockLengths = blockBase.ColumnBlockLengths.ToArray();

            IBlockMatrix<T> blockTarget = target.WeakSplit(rowBlockLengths, columnBlockLengths);
            for (int i = 0; i < rowBlockLengths.Length; i++) {
                for (int j = 0; j < columnBlockLengths.Length; j++) {
                    blockBase.GetBlock(i, j).Accumulate(blockTarget.GetBlock(i, j), scaleFactor);
                }
            }
        }

        /// <summary>
        /// Clears every block of the row-by-column block grid.
        /// </summary>
        void IMatrixClearOperation<T>.Invoke(IMatrix<T> @base) {

            var blockBase = (IBlockMatrix<T>)@base;
            for (int i = 0; i < blockBase.RowBlockLengths.Count; i++) {
                for (int j = 0; j < blockBase.ColumnBlockLengths.Count; j++) {
                    blockBase.GetBlock(i, j).Clear();
                }
            }
        }

        void IVectorMatrixMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target) {

            target.Clear(@base.Columns);
            ((IVectorMatrixAccumulateMultiplyFromLeftOperation<T>)this).Invoke(@base, operand, target, 1);
        }

        /// <summary>
        /// Operand is split by row blocks and target by column blocks, so target block j receives
        /// scaleFactor times the sum over i of operand block i times matrix block (i, j). The outer
        /// loop over j completes one target block before moving on to the next.
        /// </summary>
        void IVectorMatrixAccumulateMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand,
                                                                         IVector<T> target, double scaleFactor) {

            var blockBase = (IBlockMatrix<T>)@base;
            var blockOperand = operand.Split(blockBase.RowBlockLengths.ToArray());
            var blockTarget = target.WeakSplit(blockBase.ColumnBlockLengths.ToArray());
            for (int j = 0; j < blockBase.ColumnBlockLengths.Count; j++) {
                var blockTargetJ = blockTarget.GetBlock(j);
                for (int i = 0; i < blockBase.RowBlockLengths.Count; i++) {
                    blockBase.GetBlock(i, j).AccumulateMultiplyFromLeft(blockOperand.GetBlock(i),
                                                                         blockTargetJ, scaleFactor);
                }
            }
        }

        void IVectorMatrixMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target) {

            target.Clear(@base.Rows);
            ((IVectorMatrixAccumulateMultiplyFromRightOperation<T>)this).Invoke(@base, operand, target, 1);
        }

        /// <summary>
        /// Operand is split by column blocks and target by row blocks, so target block i receives
        /// scaleFactor times the sum over j of matrix block (i, j) times operand block j.
        /// </summary>
        void IVectorMatrixAccumulateMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand,
                                                                          IVector<T> target, double scaleFactor) {

            var blockBase = (IBlockMatrix<T>)@base;
            var blockOperand = operand.Split(blockBase.ColumnBlockLengths.ToArray());
            var blockTarget = target.WeakSplit(blockBase.RowBlockLengths.ToArray());
            for (int i = 0; i < blockBase.RowBlockLengths.Count; i++) {
                var blockTargetI = blockTarget.GetBlock(i);
                for (int j = 0; j < blockBase.ColumnBlockLengths.Count; j++) {
                    blockBase.GetBlock(i, j).AccumulateMultiplyFromRight(blockOperand.GetBlock(j),
                                                                          blockTargetI, scaleFactor);
                }
            }
        }
    }
}
