using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    /// <summary>
    /// Provides parallel operations that involve vectors consisting of blocks
    /// and matrices consisting of blocks.
    /// </summary>
    /// <typeparam name="T">
    /// The element type of the vectors/matrices this class operates on.
    /// </typeparam>
    internal class ParallelBlockOperations<T> :
        IVectorAddOperation<T>,
        IVectorScaleOperation<T>,
        IVectorAccumulateOperation<T>,
        IVectorElementwiseMultiplyOperation<T>,
        IVectorAccumulateElementwiseMultiplyOperation<T>,
        IVectorClearOperation<T>,
        IVectorClearFirstNOperation<T>,
        IMatrixAddOperation<T>,
        IMatrixScaleOperation<T>,
        IMatrixAccumulateOperation<T>,
        IMatrixClearOperation<T>,
        IVectorMatrixMultiplyFromLeftOperation<T>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<T>,
        IVectorMatrixMultiplyFromRightOperation<T>,
        IVectorMatrixAccumulateMultiplyFromRightOperation<T>
    {
        /// <summary>
        /// Invokes vector addition.
        /// </summary>
        /// <param name="base"></param>
        /// <param name="operand"></param>
        /// <param name="target"></param>
        /// <param name="scaleFactor"></param>
        void IVectorAddOperation<T>.Invoke(IVector<T> @base, IVector<T> operand,
            IVector<T> target, double scaleFactor)
        {
            // The base vector must already be block-structured; its block lengths decide how the
            // operand and target are split, so all three are cut at the same boundaries.
            var baseBlockVector = (IBlockVector<T>) @base;

            // split operands into block vectors
            long[] blockLengths = baseBlockVector.BlockLengths.ToArray();
            // Split is used for the read-only operand, and WeakSplit for the target that is
            // written.
            IBlockVector<T> operandBlockVector = operand.Split(blockLengths);
            IBlockVector<T> targetBlockVector = target.WeakSplit(blockLengths);

            // Each iteration touches only block i of each vector, so iterations write disjoint
            // ranges and need no locking.
            ParallelUtil.For(0, blockLengths.Length, i =>
                baseBlockVector.GetBlock(i).Add(operandBlockVector.GetBlock(
                        i), targetBlockVector.GetBlock(i), scaleFactor));
        }

        /// <summary>
        /// Invokes vector multiplication by scalar.
        /// </summary>
        /// <param name="base"></param>
        /// <param name="target"></param>
        /// <param name="scaleFactor"></param>
        void IVectorScaleOperation<T>.Invoke(IVector<T> @base, IVector<T> target, double scaleFactor)
        {
            // Same split rule as addition: the base vector's block lengths define the layout of
            // the target.
            var baseBlockVector = (IBlockVector<T>)@base;

            // split operands into block vectors
            long[] blockLengths = baseBlockVector.BlockLengths.ToArray();
            IBlockVector<T> targetBlockVector = target.WeakSplit(blockLengths);

            ParallelUtil.For(0, blockLengths.Length, i => baseBlockVector.GetBlock(i)
                .Scale(scaleFactor, targetBlockVector.GetBlock(i)));
        }

        /// <summary>
        /// Invokes vector accumulation.
        /// </summary>
        /// <param name="base"></param>
        /// <param name="target"></param>
        /// <param name="scaleFactor"></param>
        void IVectorAccumulateOperation<T>.Invoke(IVector<T> @base, IVector<T> target,
            double scaleFactor)
        {
            // The target is both read and written here, and each block is updated by exactly one
            // iteration.
            var baseBlockVector = (IBlockVector<T>) @base;

            // split operands into block vectors
            long[] blockLengths = baseBlockVector.BlockLengths.ToArray();
            IBlockVector<T> targetBlockVector = target.WeakSplit(blockLengths);

            ParallelUtil.For(0, blockLengths.Length, i =>
                baseBlockVector.GetBlock(i).Accumulate(
                    targetBlockVector.GetBlock(i), scaleFactor));
        }

        /// <summary>
        /// Invokes element-wise multiplication of vectors.
        /// </summary>
        /// <param name="base"></param>
        /// <param name="operand"></param>
        /// <param name="target"></param>
        void IVectorElementwiseMultiplyOperation<T>.Invoke(IVector<T> @base, IVector<T> operand,
            IVector<T> target)
        {
            // The operand and target are cut at the same boundaries as the base, so element k of
            // each block lines up across all three.
            var baseBlockVector = (IBlockVector<T>) @base;

            // split operands into block vectors
            long[] blockLengths = baseBlockVector.BlockLengths.ToArray();
            IBlockVector<T> operandBlockVector = operand.Split(blockLengths);
            IBlockVector<T> targetBlockVector = target.WeakSplit(blockLengths);

            ParallelUtil.For(0, blockLengths.Length, i =>
                baseBlockVector.GetBlock(i).ElementwiseMultiply(
                    operandBlockVector.GetBlock(i), targetBlockVector.GetBlock(i)));
        }

        /// <summary>
        /// Invokes accumulate element-wise multiplication of vectors.
        /// </summary>
        /// <param name="base"></param>
        /// <param name="operand"></param>
        /// <param name="target"></param>
        /// <param name="scaleFactor"></param>
        void IVectorAccumulateElementwiseMultiplyOperation<T>.Invoke(IVector<T> @base,
            IVector<T> operand, IVector<T> target, double scaleFactor)
        {
            var baseBlockVector = (IBlockVector<T>) @base;

            // split operands into block vectors
            long[] blockLengths = baseBlockVector.BlockLengths.ToArray();
            IBlockVector<T> operandBlockVector = operand.Split(blockLengths);
            IBlockVector<T> targetBlockVector = target.WeakSplit(blockLengths);

            // This loop uses the Task Parallel Library directly, unlike the other block loops,
            // which go through ParallelUtil.For.
            System.Threading.Tasks.Parallel.For(0, blockLengths.Length, i =>
                baseBlockVector.GetBlock(i).AccumulateElementwiseMultiply(
                    operandBlockVector.GetBlock(i), targetBlockVector.GetBlock(i), scaleFactor));
        }

        /// <summary>
        /// Invokes clearing of the specified vector.
        /// </summary>
        /// <param name="base"></param>
        void IVectorClearOperation<T>.Invoke(IVector<T> @base)
        {
            // Blocks are disjoint, so clearing every block clears the whole vector.
            var baseBlockVector = (IBlockVector<T>) @base;
            ParallelUtil.For(0, baseBlockVector.BlockLengths.Count,
                i => baseBlockVector.GetBlock(i).Clear());
        }

        /// <summary>
        /// Invokes clearing of the first elements of specified vector.
        /// </summary>
        /// <param name="base"></param>
        /// <param name="length"></param>
        void IVectorClearFirstNOperation<T>.Invoke(IVector<T> @base, long length)
        {
            // Walks blocks in order, clearing whole blocks until the next block would pass the
            // requested length, then clears only the leading part of that block and stops.
            var baseBlockVector = (IBlockVector<T>) @base;

            // Running count of elements already scheduled for clearing. Example: blocks of 4, 4, 4
            // and length 6 clear block 0 fully, then the first 2 elements of block 1.
            long clearedElements = 0;
            var clearTasks = new List<Task>();
            // The block is passed as task state so that each task clears its own block, not
            // whatever the loop variable holds later.
            Action<object> clearAction = block => ((IVector<T>) block).Clear();

            // With length 0 no block is visited and no task is started.
            for (int i = 0; i < baseBlockVector.BlockLengths.Count && clearedElements < length; i++)
            {
                IVector<T> block = baseBlockVector.GetBlock(i);
                if (clearedElements + block.Length <= length)
                {
                    clearTasks.Add(Task.Factory.StartNew(clearAction, block));
                    clearedElements += block.Length;
                }
                else
                {
                    // length - clearedElements is read when the loop breaks, and the loop breaks
                    // right after this line, so the value is fixed when the task runs.
                    clearTasks.Add(Task.Run(() => block.Clear(length - clearedElements)));
                    break;
                }
            }

            // rethrow the first inner exception
            try
            {
                // All clear tasks must finish before returning, so the caller never sees a partly
                // cleared vector.
                Task.WaitAll(clearTasks.ToArray());
            }
            catch (AggregateException e)
            {
                // Only the first inner exception is rethrown; any others are dropped.
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Invokes adding two matrices.
        /// </summary>
        /// <param name="base"></param>
        /// <param name="operand"></param>
        /// <param name="target"></param>
        /// <param name="scaleFactor"></param>
        void IMatrixAddOperation<T>.Invoke(IMatrix<T> @base, IMatrix<T> operand, IMatrix<T> target,
            double scaleFactor)
        {
            // Rows and columns are both split by the base matrix's block lengths, so block (i, j)
            // covers the same region in all three matrices.
            var baseBlockMatrix = (IBlockMatrix<T>) @base;

            // split operands into block matrices
            long[] rowLengths = baseBlockMatrix.RowBlockLengths.ToArray();
            long[] columnLengths = baseBlockMatrix.ColumnBlockLengths.ToArray();
            IBlockMatrix<T> operandBlockMatrix = operand.Split(rowLengths, columnLengths);
            IBlockMatrix<T> targetBlockMatrix = target.WeakSplit(rowLengths, columnLengths);

            // The two-dimensional loop runs over every (row block, column block) pair; each pair
            // writes only its own target block.
            ParallelUtil.For(0, rowLengths.Length, 0, columnLengths.Length, (i, j) =>
                baseBlockMatrix.GetBlock(i, j).Add(operandBlockMatrix.GetBlock(i, j),
                    targetBlockMatrix.GetBlock(i, j), scaleFactor));
        }

        /// <summary>
        /// Invokes scaling a matrix.
        /// </summary>
        /// <param name="base"></param>
        /// <param name="target"></param>
        /// <param name="scaleFactor"></param>
        void IMatrixScaleOperation<T>.Invoke(IMatrix<T> @base, IMatrix<T> target, double scaleFactor)
        {
            // The target is split to the base's row and column block layout before scaling block
            // by block.
            var baseBlockMatrix = (IBlockMatrix<T>) @base;

            // split operands into block matrices
            long[] rowLengths = baseBlockMatrix.RowBlockLengths.ToArray();
            long[] columnLengths = baseBlockMatrix.ColumnBlockLengths.ToArray();
            IBlockMatrix<T> targetBlockMatrix = target.WeakSplit(rowLengths, columnLengths);

            ParallelUtil.For(0, rowLengths.Length, 0, columnLengths.Length,
                (i, j) => baseBlockMatrix.GetBlock(i, j)
                    .Scale(scaleFactor, targetBlockMatrix.GetBlock(i, j)));
        }

        /// <summary>
        /// Invokes accumulating a matrix.
        /// </summary>
        /// <param name="base"></param>
        /// <param name="target"></param>
        /// <param name="scaleFactor"></param>
        void IMatrixAccumulateOperation<T>.Invoke(IMatrix<T> @base, IMatrix<T> target,
            double scaleFactor)
        {
            // Each target block is accumulated by exactly one (i, j) iteration.
            var baseBlockMatrix = (IBlockMatrix<T>) @base;

            // split operands into block matrices
            long[] rowLengths = baseBlockMatrix.RowBlockLengths.ToArray();
            long[] columnLengths = baseBlockMatrix.ColumnBlockLengths.ToArray();
            IBlockMatrix<T> targetBlockMatrix = target.WeakSplit(rowLengths, columnLengths);

            ParallelUtil.For(0, rowLengths.Length, 0, columnLengths.Length,
                (i, j) => baseBlockMatrix.GetBlock(i, j).Accumulate(
                    targetBlockMatrix.GetBlock(i, j), scaleFactor));
        }

        /// <summary>
        /// Invokes clearing of a matrix.
        /// </summary>
        /// <param name="base"></param>
        void IMatrixClearOperation<T>.Invoke(IMatrix<T> @base)
        {
            // Clearing every block clears the whole matrix.
            var baseBlockMatrix = (IBlockMatrix<T>) @base;

            ParallelUtil.For(0, baseBlockMatrix.RowBlockLengths.Count, 0,
                baseBlockMatrix.ColumnBlockLengths.Count, (i, j) =>
                    baseBlockMatrix.GetBlock(i, j).Clear());
        }

        /// <summary>
        /// Invokes multiplication of a matrix with a vector.
        /// </summary>
        /// <param name="base"></param>
        /// <param name="operand"></param>
        /// <param name="target"></param>
        void IVectorMatrixMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base,
            IVector<T> operand, IVector<T> target)
        {
            // The target is zeroed over the matrix's column count first, because the accumulate
            // step only adds into it.
            target.Clear(@base.Columns);
            ((IVectorMatrixAccumulateMultiplyFromLeftOperation<T>)this).Invoke(@base, operand,
                target, 1);
        }

        /// <summary>
        /// Invokes accumulate multiplication of a matrix with a vector.
        /// </summary>
        /// <param name="base"></param>
        /// <param name="operand"></param>
        /// <param name="target"></param>
        /// <param name="scaleFactor"></param>
        void IVectorMatrixAccumulateMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base,
            IVector<T> operand, IVector<T> target, double scaleFactor)
        {
            // For x' = v·M, the operand is split by row blocks and the target by column blocks.
            IBlockMatrix<T> tilM = (IBlockMatrix<T>)@base;
            IBlockVector<T> tilV = operand.Split(tilM.RowBlockLengths.ToArray());
            IBlockVector<T> tilXPrime = target.WeakSplit(tilM.ColumnBlockLengths.ToArray());

            // Parallel over column blocks: block j of the target collects contributions from every
            // row block i, and no two iterations share a target block.
            ParallelUtil.For(0, tilM.ColumnBlockLengths.Count, j =>
            {
                IVector<T> xPrimej = tilXPrime.GetBlock(j);
                // Row blocks are added sequentially into xPrimej, since parallel writes to the
                // same target block would race.
                for (int i = 0; i < tilM.RowBlockLengths.Count; i++)
                {
                    tilM.GetBlock(i, j).AccumulateMultiplyFromLeft(tilV.GetBlock(i), xPrimej,
                        scaleFactor);
                }
            });
        }

        /// <summary>
        /// Invokes multiplication of a matrix with a vector.
        /// </summary>
        /// <param name="base"></param>
        /// <param name="operand"></param>
        /// <param name="target"></param>
        void IVectorMatrixMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base,
            IVector<T> operand, IVector<T> target)
        {
            // The target is zeroed over the matrix's row count first, because the accumulate step
            // only adds into it.
            target.Clear(@base.Rows);
            ((IVectorMatrixAccumulateMultiplyFromRightOperation<T>) this).Invoke(@base, operand,
                target, 1);
        }

        /// <summary>
        /// Invokes accumulate multiplication of a matrix with a vector.
        /// </summary>
        /// <param name="base"></param>
        /// <param name="operand"></param>
        /// <param name="target"></param>
        /// <param name="scaleFactor"></param>
        void IVectorMatrixAccumulateMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base,
            IVector<T> operand, IVector<T> target, double scaleFactor)
        {
            // For w = M·v, the operand is split by column blocks and the target by row blocks.
            IBlockMatrix<T> tilM = (IBlockMatrix<T>)@base;
            IBlockVector<T> tilV = operand.Split(tilM.ColumnBlockLengths.ToArray());
            IBlockVector<T> tilW = target.WeakSplit(tilM.RowBlockLengths.ToArray());

            // Parallel over row blocks: each target block wi is written by one iteration only.
            ParallelUtil.For(0, tilM.RowBlockLengths.Count, i =>
            {
                IVector<T> wi = tilW.GetBlock(i);
                // Column blocks are summed into wi one after another, which keeps the target block
                // free of concurrent writes.
                for (int j = 0; j < tilM.ColumnBlockLengths.Count; j++)
                {
                    tilM.GetBlock(i, j).AccumulateMultiplyFromRight(tilV.GetBlock(j), wi,
                        scaleFactor);
                }
            });
        }
    }
}
