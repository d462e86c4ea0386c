/*
 * Defines the base for matrices made of a grid of blocks. Subclasses supply the block lengths,
 * block access and the row, column and diagonal views. This class sends arithmetic to the shared
 * OperationContext using block-vector and block-matrix operands. Each arithmetic method returns
 * the object it was told to write into: `this` for the in-place forms and `resultTarget` for the
 * others. The explicit IMatrix implementations send interface calls to the block-typed overloads.
 * WeakSplit and GetPartialBlocks reuse the current blocking instead of re-splitting element by
 * element.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Matrix {
    /// <summary>
    /// Block (i, j) covers RowBlockLengths[i] rows and ColumnBlockLengths[j] columns, as ToString
    /// relies on when it walks each block's elements.
    /// </summary>
    internal abstract class AbstractBlockMatrix<T> : AbstractMatrix<T>, IBlockMatrix<T> {

        public abstract IReadOnlyList<long> RowBlockLengths { get; }
        public abstract IReadOnlyList<long> ColumnBlockLengths { get; }
        public abstract IMatrix<T> GetBlock(int blockRowIndex, int blockColumnIndex);
        public abstract void SetBlock(int blockRowIndex, int blockColumnIndex, IMatrix<T> newBlock);
        public abstract IBlockMatrix<T> GetPartial(PartialMask mask);
        public abstract IBlockMatrix<T> ToNormalizedLinearSystem();

        public abstract IBlockMatrix<T> ToMatrixWithDiagonal(IVector<T> diagonal, bool safe = true);

        public abstract IBlockVector<T> GetRow(long rowIndex);
        public abstract IBlockVector<T> GetColumn(long columnIndex);
        public abstract IBlockVector<T> GetDiagonal();

        protected AbstractBlockMatrix(OperationContext operationContext) : base(operationContext) { }

        /// <summary>
        /// A call made through IMatrix reaches this class's abstract, block-returning GetPartial,
        /// not the wrapper-based version in AbstractMatrix.
        /// </summary>
        IMatrix<T> IMatrix<T>.GetPartial(PartialMask mask) => GetPartial(mask);

        /// <summary>
        /// Nothing is allocated here. The caller owns resultTarget, OperationContext fills it, and
        /// the same instance comes back so calls can be chained.
        /// </summary>
        public IBlockVector<T> MultiplyFromLeft(IBlockVector<T> leftOperand, IBlockVector<T> resultTarget) {
            OperationContext.MultiplyFromLeft(this, leftOperand, resultTarget);
            return resultTarget;
        }

        public IBlockVector<T> MultiplyFromRight(IBlockVector<T> rightOperand, IBlockVector<T> resultTarget) {
            OperationContext.MultiplyFromRight(this, rightOperand, resultTarget);
            return resultTarget;
        }

        /// <summary>
        /// scaleFactor defaults to 1 and is passed on unchanged. How it combines with the values
        /// already in resultTarget is decided by OperationContext.
        /// </summary>
        public IBlockVector<T> AccumulateMultiplyFromLeft(IBlockVector<T> leftOperand, IBlockVector<T> resultTarget, double scaleFactor = 1) {
            OperationContext.AccumulateMultiplyFromLeft(this, leftOperand, resultTarget, scaleFactor);
            return resultTarget;
        }

        public IBlockVector<T> AccumulateMultiplyFromRight(IBlockVector<T> rightOperand, IBlockVector<T> resultTarget, double scaleFactor = 1) {
            OperationContext.AccumulateMultiplyFromRight(this, rightOperand, resultTarget, scaleFactor);
            return resultTarget;
        }

        /// <summary>
        /// The argument order changes on the way through: OperationContext takes the vector before
        /// the column index.
        /// </summary>
        public T ScalarProductWithColumn(long columnIndex, IBlockVector<T> vector) => OperationContext.ScalarProductWithColumn(this, vector, columnIndex);

        /// <summary>
        /// This matrix is both the left operand and the target, so it is changed in place.
        /// </summary>
        public IBlockMatrix<T> Add(IBlockMatrix<T> toAdd, double scaleFactor = 1){
            OperationContext.Add(this, toAdd, this, scaleFactor: scaleFactor);
            return this;
        }

        public IBlockMatrix<T> Add(IBlockMatrix<T> toAdd, IBlockMatrix<T> resultTarget, double scaleFactor = 1){
            OperationContext.Add(this, toAdd, resultTarget, scaleFactor: scaleFactor);
            return resultTarget;
        }

        /// <summary>
        /// Scales this matrix in place by passing it as both source and target.
        /// </summary>
        public IBlockMatrix<T> Scale(double scaleFactor) {
            OperationContext.Scale(this, this, scaleFactor);
            return this;
        }

        public IBlockMatrix<T> Scale(double scaleFactor, IBlockMatrix<T> resultTarget) {
            OperationContext.Scale(this, resultTarget, scaleFactor);
            return resultTarget;
        }

        /// <summary>
        /// When both the requested row and column lengths fit the current blocking according to
        /// LengthMatchUtil, this instance is returned unchanged. If either one fails, the base path
        /// recomputes the lengths and wraps the matrix in a split view.
        /// </summary>
        public override IBlockMatrix<T> WeakSplit(long[] rowBlockLength, long[] columnBlockLength) {
            bool rowMatch = LengthMatchUtil.IsTargetBlockMatch(rowBlockLength, RowBlockLengths);
            bool columnMatch = LengthMatchUtil.IsTargetBlockMatch(columnBlockLength, ColumnBlockLengths);
            if (!rowMatch || !columnMatch) {
                return base.WeakSplit(rowBlockLength, columnBlockLength);
            }
            return this;
        } 

        /// <summary>
        /// Through IMatrix these return the block-vector views, not the generic row, column and
        /// diagonal wrappers in AbstractMatrix.
        /// </summary>
        IVector<T> IMatrix<T>.GetRow(long rowIndex) => GetRow(rowIndex);

        IVector<T> IMatrix<T>.GetColumn(long columnIndex) => GetColumn(columnIndex);

        IVector<T> IMatrix<T>.GetDiagonal() => GetDiagonal();

        /// <summary>
        /// Masks at block granularity. Every block keeps its position and size, and a block that
        /// fails the mask is replaced by a null matrix of the same dimensions. For example, in a
        /// 2×2 grid where only (0,0) and (1,1) match, the result keeps those two blocks and has
        /// same-sized null blocks at (0,1) and (1,0).
        /// </summary>
        public IBlockMatrix<T> GetPartialBlocks(PartialMask mask) {
            int rowCount = RowBlockLengths.Count, columnCount = ColumnBlockLengths.Count;
            IMatrix<T>[,] blocks = new IMatrix<T>[rowCount, columnCount];
            for (int i = 0; i < rowCount; i++) {
                for (int j = 0; j < columnCount; j++) {
                    IMatrix<T> block = GetBlock(i, j);
                    // A block that passes the mask is the same object GetBlock returned, not a
                    // copy, so the result shares it with this matrix.
                    blocks[i, j] = MathUtil.MatchesPartialMask(i, j, mask) ? block : Matrices.Null<T>(block.Rows, block.Columns);
                }
            }
            return NewBlockMatrixFromBlocks(blocks);
        }

        /// <summary>
        /// The new BlockMatrix shares this matrix's OperationContext.
        /// </summary>
        protected IBlockMatrix<T> NewBlockMatrixFromBlocks(IMatrix<T>[,] blocks) => new BlockMatrix<T>(OperationContext, blocks);

        IMatrix<T> IMatrix<T>.ToNormalizedLinearSystem() => ToNormalizedLinearSystem();
        IMatrix<T> IMatrix<T>.ToMatrixWithDiagonal(IVector<T> diagonal, bool safe) => ToMatrixWithDiagonal(diagonal, safe);

        /// <summary>
        /// Virtual, so a subclass can replace the MathUtil linear search over the block lengths.
        /// The out parameter receives the position inside the block that was found.
        /// </summary>
        public virtual int GetRowBlockIndex(long rowIndex, out long rowOfBlock) => MathUtil.BlockIndexLinearSearch(rowIndex, RowBlockLengths, out rowOfBlock);
        public virtual int GetColumnBlockIndex(long columnIndex, out long columnOfBlock) => MathUtil.BlockIndexLinearSearch(columnIndex, ColumnBlockLengths, out columnOfBlock);

        public override string ToString() {
            // The capacity is only a starting hint; StringBuilder grows as needed.
            StringBuilder s = new StringBuilder((int) (Rows * Columns + RowBlockLengths.Count));
            // Prints one text line per matrix row by walking block rows, then the rows inside each
            // one, then every block across that row. A dashed line closes each block row.
            for (int blockRow = 0; blockRow < RowBlockLengths.Count; blockRow++) {
                long rowLength = RowBlockLengths[blockRow];
                for (long row = 0; row < rowLength; row++) {
                    for (int blockColumn = 0; blockColumn < ColumnBlockLengths.Count; blockColumn++) {
                        IMatrix<T> block = GetBlock(blockRow, blockColumn);
                        long columnLength = ColumnBlockLengths[blockColumn];
                        // Stops one column early so that the last element of each block can be
                        // followed by " | " instead of "; ".
                        for (long column = 0; column < columnLength - 1; column++) {
                            s.Append(block[row, column] + "; ");
                        }
                        s.Append(block[row, columnLength - 1] + " | ");
                    }
                    s.Append(Environment.NewLine);
                }
                s.Append("--------------------");
                s.Append(Environment.NewLine);
            }
            return s.ToString();
        }
    }
}
