/*
 * Builds one matrix out of a two-dimensional array of sub-matrices and answers element, row,
 * column and diagonal requests by passing them to the blocks. The constructor takes block row
 * heights from the first block column and block column widths from the first block row, then
 * stores running totals of these lengths. Those totals serve as search tables that turn a global
 * index into a block index and an offset inside that block. Operations such as
 * ToMatrixWithDiagonal, GetPartial and ToNormalizedLinearSystem build a new block matrix. Blocks
 * they leave unchanged are reused by reference, not copied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    /// <summary>
    ///     Matrix given by a block of sub matrices
    /// </summary>
    internal class BlockMatrix<T> : AbstractBlockMatrix<T>, IBlockPreferredOperable
    {
        #region Fields

        /// <summary>
        /// Holds the caller's array itself, so SetBlock writes into that array and the caller sees
        /// the change.
        /// </summary>
        private readonly IMatrix<T>[,] blocks;
        private readonly long rows;
        /// <summary>
        /// Height of each block row, taken from the blocks in block column 0.
        /// </summary>
        private readonly long[] blockRows;
        /// <summary>
        /// Running totals of the block row heights; the binary and linear searches use them to find
        /// which block row holds a global row index.
        /// </summary>
        private readonly long[] blockRowAfterLastIndices;
        private readonly long columns;
        /// <summary>
        /// Width of each block column, taken from the blocks in block row 0.
        /// </summary>
        private readonly long[] blockColumns;
        private readonly long[] blockColumnAfterLastIndices;

        #endregion

        #region Constructor

        /// <summary>
        ///     Create matrix from blocks
        /// </summary>
        internal BlockMatrix(OperationContext operationContext, IMatrix<T>[,] matrices)
            : base(operationContext)
        {
            this.blocks = matrices;
            this.blockRows = new long[matrices.GetLength(0)];
            this.blockColumns = new long[matrices.GetLength(1)];
            for (var i = 0; i < blockRows.Length; i++)
            {
                blockRows[i] = blocks[i, 0].Rows;
            }
            for (var i = 0; i < blockColumns.Length; i++)
            {
                blockColumns[i] = blocks[0, i].Columns;
            }
            // Checks every block outside block row 0 and block column 0 against the height and
            // width already recorded for its block row and block column.
            for (var j = 1; j < blockRows.Length; j++)
            {
                for (var k = 1; k < blockColumns.Length; k++)
                {
                    var m = blocks[j, k];
                    if (m.Rows != blockRows[j] || m.Columns != blockColumns[k])
                    {
                        throw new BlockLengthMismatchException("Matrix blocks must be compatible");
                    }
                }
            }
            // The last running total is the sum of all block heights. For block heights 2 and 3 it
            // is 5, which becomes Rows.
            this.blockRowAfterLastIndices = MathUtil.PrefixSum(blockRows);
            this.rows = blockRowAfterLastIndices[blockRows.Length - 1];
            this.blockColumnAfterLastIndices = MathUtil.PrefixSum(blockColumns);
            this.columns = blockColumnAfterLastIndices[blockColumns.Length - 1];
        }

        #endregion

        #region Properties

        public sealed override long Rows
        {
            get { return rows; }
        }

        public sealed override long Columns
        {
            get { return columns; }
        }

        public sealed override IReadOnlyList<long> RowBlockLengths
        {
            get { return blockRows; }
        }

        public sealed override IReadOnlyList<long> ColumnBlockLengths
        {
            get { return blockColumns; }
        }

        #endregion

        #region Methods

        public override T this[long rowIndex, long columnIndex]
        {
            get
            {
                long rowOfBlock, columnOfBlock;
                // Reads go straight to the owning block, so the value comes from that block's own
                // storage or rule.
                var block = FindBlock(rowIndex, columnIndex, out rowOfBlock, out columnOfBlock);
                return block[rowOfBlock, columnOfBlock];
            }
            set
            {
                long rowOfBlock, columnOfBlock;
                // The write lands in the block itself, so every other holder of that block sees it
                // too.
                var block = FindBlock(rowIndex, columnIndex, out rowOfBlock, out columnOfBlock);
                block[rowOfBlock, columnOfBlock] = value;
            }
        }

        /// <summary>
        /// Binary-searches the running totals on both axes. It returns the block and, through the
        /// out values, the row and column inside it.
        /// </summary>
        private IMatrix<T> FindBlock(long rowIndex, long columnIndex, out long rowOfBlock, out long columnOfBlock)
        {
            var blockRowIndex = GetRowBlockIndex(rowIndex, out rowOfBlock);
            var blockColumnIndex = GetColumnBlockIndex(columnIndex, out columnOfBlock);
            return GetBlock(blockRowIndex, blockColumnIndex);
        }

        public override int GetRowBlockIndex(long rowIndex, out long rowOfBlock)
        {
            return MathUtil.BlockIndexBinarySearch(rowIndex, blockRowAfterLastIndices, out rowOfBlock);
        }

        public override int GetColumnBlockIndex(long columnIndex, out long columnOfBlock)
        {
            return MathUtil.BlockIndexBinarySearch(columnIndex, blockColumnAfterLastIndices, out columnOfBlock);
        }

        public override IBlockMatrix<T> ToMatrixWithDiagonal(IVector<T> diagonal, bool safe = true)
        {
            var newBlocks = new IMatrix<T>[blockRows.Length, blockColumns.Length];
            // Cuts the new diagonal into pieces that follow the block row heights, so piece i has
            // the length of diagonal block i.
            var newDiagonalBlocks = diagonal.Split(blockRows);
            for (var i = 0; i < blockRows.Length; i++)
            {
                for (var j = 0; j < blockColumns.Length; j++)
                {
                    // Only blocks on the block diagonal get a new diagonal; every other block is
                    // reused as it is.
                    newBlocks[i, j] = i == j
                        ? blocks[i, j].ToMatrixWithDiagonal(newDiagonalBlocks.GetBlock(i), safe)
                        : blocks[i, j];
                }
            }
            return new BlockMatrix<T>(OperationContext, newBlocks);
        }

        public override IMatrix<T> GetPartial(long rowStartIndex, long columnStartIndex, long rowLength,
                                              long columnLength, long rowStride = 1, long columnStride = 1)
        {
            throw new PartialNotSupportedException();
        }

        public override IBlockMatrix<T> GetPartial(PartialMask mask)
        {
            // This local array shadows the field, so the source blocks are read through
            // this.blocks.
            var blocks = new IMatrix<T>[RowBlockLengths.Count, ColumnBlockLengths.Count];
            for (var i = 0L; i < RowBlockLengths.Count; i++)
            {
                for (var j = 0L; j < ColumnBlockLengths.Count; j++)
                {
                    var block = this.blocks[i, j];
                    // Diagonal blocks hold parts of all three regions, so the mask is passed down
                    // to them. Off-diagonal blocks lie wholly in one triangle, so each is either
                    // kept or replaced by a null block of the same size.
                    if (i == j) //diagonal blocks
                    {
                        blocks[i, j] = block.GetPartial(mask);
                    }
                    else if (i < j && (mask & PartialMask.StrictUpperTriangular) == 0)
                    {
                        blocks[i, j] = Matrices.Null<T>(block.Rows, block.Columns);
                    }
                    else if (i > j && (mask & PartialMask.StrictLowerTriangular) == 0)
                    {
                        blocks[i, j] = Matrices.Null<T>(block.Rows, block.Columns);
                    }
                    else
                    {
                        blocks[i, j] = block;
                    }
                }
            }
            return NewBlockMatrixFromBlocks(blocks);
        }

        public override IBlockMatrix<T> Split(long[] rowBlockLength, long[] columnBlockLength)
        {
            // Only a split into the current partition is supported. It returns this same instance;
            // any other partition throws.
            if (rowBlockLength.SequenceEqual(blockRows) && columnBlockLength.SequenceEqual(this.blockColumns))
            {
                return this;
            }
            throw new SplitNotSupportedException();
        }

        public sealed override IMatrix<T> GetBlock(int blockRowIndex, int blockColumnIndex)
        {
            return this.blocks[blockRowIndex, blockColumnIndex];
        }

        /// <summary>
        /// There is no size check and the cached lengths stay as they are. The new block must have
        /// the height and width of the slot it replaces.
        /// </summary>
        public override void SetBlock(int blockRowIndex, int blockColumnIndex, IMatrix<T> newBlock)
        {
            this.blocks[blockRowIndex, blockColumnIndex] = newBlock;
        }

        public override IBlockMatrix<T> ToNormalizedLinearSystem()
        {
            // Copies the block array shallowly, so only the slots changed below differ from this
            // matrix; the original array is left as it was.
            var normalized = (IMatrix<T>[,]) blocks.Clone();
            var lastColumn = blockColumns.Length - 1;
            for (var i = 0L; i < blockRows.Length; i++)
            {
                // Only the last block column holds the right-hand sides, so it is the only column
                // normalized.
                normalized[i, lastColumn] = normalized[i, lastColumn].ToNormalizedLinearSystem();
            }
            return new BlockMatrix<T>(OperationContext, normalized);
        }

        public override IBlockVector<T> GetRow(long rowIndex)
        {
            long blockRowIndex;
            // Finds the block row and the local row inside it. It then joins that local row from
            // each block across the block row into one block vector.
            var blockIndex = MathUtil.BlockIndexLinearSearch(rowIndex, blockRowAfterLastIndices, out blockRowIndex);
            var row = new IVector<T>[blockColumns.Length];
            for (var i = 0; i < blockColumns.Length; i++)
            {
                row[i] = blocks[blockIndex, i].GetRow(blockRowIndex);
            }
            return Vectors.NewFromBlocks(row);
        }

        public override IBlockVector<T> GetColumn(long columnIndex)
        {
            long blockColumnIndex;
            // Uses the same lookup as GetRow, but over the block columns, and stacks the local
            // column of each block down the block column.
            var blockIndex = MathUtil.BlockIndexLinearSearch(columnIndex, blockColumnAfterLastIndices, out blockColumnIndex);
            var column = new IVector<T>[blockRows.Length];
            for (int i = 0; i < blockRows.Length; i++)
            {
                column[i] = blocks[i, blockIndex].GetColumn(blockColumnIndex);
            }
            return Vectors.NewFromBlocks(column);
        }

        public override IBlockVector<T> GetDiagonal()
        {
            // Takes blocks [i, i] for every block row, so there must be at least as many block
            // columns as block rows.
            var diagonal = new IVector<T>[blockRows.Length];
            for (var i = 0; i < blockRows.Length; i++)
            {
                diagonal[i] = blocks[i, i].GetDiagonal();
            }
            return Vectors.NewFromBlocks(diagonal);
        }

        #endregion
    }
}
