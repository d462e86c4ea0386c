/*
 * Presents an existing matrix as a grid of blocks without copying its data. The constructor cuts
 * the original into GetPartial views at running row and column offsets. Element access, partial
 * views and derived matrices are all answered by the original, then split again with the same
 * block lengths where a block result is needed. Replacing a block throws.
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
    internal sealed class MatrixSplitWrapper<T> : AbstractBlockMatrix<T>, IOperableSplitWrapper
    {
        private readonly IMatrix<T> originalMatrix;
        /// <summary>
        /// Precomputed views indexed [block row, block column], filled once in the constructor.
        /// </summary>
        private readonly IMatrix<T>[,] blocks;

        private readonly long[] blockRows;
        private readonly long[] blockColumns;

        internal IMatrix<T> OriginalMatrix
        {
            get { return originalMatrix; }
        }

        public MatrixSplitWrapper(OperationContext operationContext, IMatrix<T> original, long[] rowBlockLengths, long[] columnBlockLengths)
            : base(operationContext)
        {
            originalMatrix = original;
            blockRows = rowBlockLengths;
            blockColumns = columnBlockLengths;

            blocks = new IMatrix<T>[blockRows.LongLength, blockColumns.LongLength];

            // Offsets accumulate: with row lengths {2, 3} and column lengths {4}, block [0,0]
            // starts at row 0 and block [1,0] at row 2, each 4 columns wide.
            long startRowIndex = 0;
            for (long i = 0; i < blockRows.Length; i++)
            {
                long startColumnIndex = 0;
                for (long j = 0; j < blockColumns.Length; j++)
                {
                    // Default strides of 1 are used, so each block is whatever view the original's
                    // GetPartial returns for that range.
                    blocks[i,j] = OriginalMatrix.GetPartial(startRowIndex, startColumnIndex, blockRows[i], blockColumns[j]);
                    startColumnIndex += blockColumns[j];
                }

                startRowIndex += blockRows[i];
            }
        }

        public override long Rows
        {
            // Size comes from the original, not from the sums of the block lengths.
            get { return OriginalMatrix.Rows; }
        }

        public override long Columns
        {
            get { return OriginalMatrix.Columns; }
        }

        public override IReadOnlyList<long> RowBlockLengths
        {
            get { return blockRows; }
        }

        public override IReadOnlyList<long> ColumnBlockLengths
        {
            get { return blockColumns; }
        }

        public override T this[long rowIndex, long columnIndex]
        {
            // Reads and writes go straight to the original using whole-matrix indices, not
            // block-relative ones.
            get { return OriginalMatrix[rowIndex, columnIndex]; }
            set { OriginalMatrix[rowIndex, columnIndex] = value; }
        }

        public override IMatrix<T> GetPartial(long rowStartIndex, long columnStartIndex, long rowLength, long columnLength, long rowStride = 1, long columnStride = 1)
        {
            return OriginalMatrix.GetPartial(rowStartIndex, columnStartIndex, rowLength, columnLength, rowStride, columnStride);
        }

        public override IBlockMatrix<T> GetPartial(PartialMask mask)
        {
            // Masking runs on the original, and the result is split again with this layout.
            return OriginalMatrix.GetPartial(mask).Split(blockRows, blockColumns);
        }

        public override IBlockMatrix<T> Split(long[] rowBlockLength, long[] columnBlockLength)
        {
            // special case, splitting this wrapper:
            if (rowBlockLength.SequenceEqual(blockRows) && columnBlockLength.SequenceEqual(blockColumns))
            {
                return this;
            }
            return OriginalMatrix.Split(rowBlockLength, columnBlockLength);
        }

        public override IMatrix<T> GetBlock(int blockRowIndex, int blockColumnIndex)
        {
            return blocks[blockRowIndex, blockColumnIndex];
        }

        public override void SetBlock(int blockRowIndex, int blockColumnIndex, IMatrix<T> newBlock)
        {
            // Throws OperationNotSupportedException for every block.
            throw new OperationNotSupportedException();
        }

        public override IBlockMatrix<T> ToNormalizedLinearSystem()
        {
            // Computed on the original, then split with the same block lengths so the result lines
            // up with this one.
            return OriginalMatrix.ToNormalizedLinearSystem().Split(blockRows, blockColumns);
        }

        public override IBlockMatrix<T> ToMatrixWithDiagonal(IVector<T> diagonal, bool safe = true)
        {
            return OriginalMatrix.ToMatrixWithDiagonal(diagonal, safe).Split(blockRows, blockColumns);
        }

        public override IBlockVector<T> GetRow(long rowIndex)
        {
            // A row spans all column blocks, so it is split by the column lengths; GetColumn below
            // uses the row lengths.
            return OriginalMatrix.GetRow(rowIndex).Split(blockColumns);
        }

        public override IBlockVector<T> GetColumn(long columnIndex)
        {
            return OriginalMatrix.GetColumn(columnIndex).Split(blockRows);
        }

        public override IBlockVector<T> GetDiagonal()
        {
            // The diagonal can be split into blocks only when both partitions match, e.g. {2, 3}
            // and {2, 3}; rows {5} with columns {2, 3} throws LengthMismatchException.
            if (!blockRows.SequenceEqual(blockColumns))
            {
                throw new LengthMismatchException("Matrix must be partitioned as square");
            }

            return OriginalMatrix.GetDiagonal().Split(blockRows);
        }

    }
}
