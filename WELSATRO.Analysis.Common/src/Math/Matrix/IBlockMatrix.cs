/*
 * Matrix partitioned into a grid of blocks by its row and column block lengths. It re-declares the
 * plain matrix operations with block-vector and block-matrix types, so results keep the partition.
 * It also maps a global index to its block and the offset inside that block.
 */
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Matrix {

    public interface IBlockMatrix<T>: IMatrix<T> {

        /// <summary>
        /// Row block lengths in order; e.g. [2, 3] splits rows into 0-1 and 2-4.
        /// </summary>
        IReadOnlyList<long> RowBlockLengths { get; }

        IReadOnlyList<long> ColumnBlockLengths { get; }

        #region Block access operations
        IMatrix<T> GetBlock(int blockRowIndex, int blockColumnIndex);

        void SetBlock(int blockRowIndex, int blockColumnIndex, IMatrix<T> newBlock);

        new IBlockMatrix<T> GetPartial(PartialMask mask);
        #endregion

        #region Vector operations
        IBlockVector<T> MultiplyFromLeft(IBlockVector<T> leftOperand, IBlockVector<T> resultTarget);

        IBlockVector<T> MultiplyFromRight(IBlockVector<T> rightOperand, IBlockVector<T> resultTarget);

        IBlockVector<T> AccumulateMultiplyFromLeft(IBlockVector<T> leftOperand, IBlockVector<T> resultTarget, double scaleFactor = 1.0);

        IBlockVector<T> AccumulateMultiplyFromRight(IBlockVector<T> rightOperand, IBlockVector<T> resultTarget, double scaleFactor = 1.0);

        T ScalarProductWithColumn(long columnIndex, IBlockVector<T> vector);
        #endregion

        #region Geometric operations
        IBlockMatrix<T> Add(IBlockMatrix<T> toAdd, double scaleFactor = 1.0);

        IBlockMatrix<T> Add(IBlockMatrix<T> toAdd, IBlockMatrix<T> resultTarget, double scaleFactor = 1.0);

        new IBlockMatrix<T> Scale(double scaleFactor);

        IBlockMatrix<T> Scale(double scaleFactor, IBlockMatrix<T> resultTarget);
        #endregion

        new IBlockVector<T> GetRow(long rowIndex);

        new IBlockVector<T> GetColumn(long columnIndex);

        new IBlockVector<T> GetDiagonal();

        IBlockMatrix<T> GetPartialBlocks(PartialMask mask);

        new IBlockMatrix<T> ToNormalizedLinearSystem();

        /// <summary>
        /// Returns the block holding the global row and sets rowOfBlock to the row within it; with
        /// lengths [2, 3], row 3 gives block 1 and rowOfBlock 1.
        /// </summary>
        int GetRowBlockIndex(long rowIndex, out long rowOfBlock);

        int GetColumnBlockIndex(long columnIndex, out long columnOfBlock);

        new IBlockMatrix<T> ToMatrixWithDiagonal(IVector<T> diagonal, bool safe = true);

    }

}
