namespace WELSATRO.Analysis.Common.Math.Matrix {
    using WELSATRO.Analysis.Common.Math.Operations.Marker;
    using WELSATRO.Analysis.Common.Math.Vector;

    /// <summary>
    /// Interface for working with matrices
    /// </summary>
    public interface IMatrix<T> : IOperable<T> {

        #region Properties

        bool IsZero { get; }

        bool IsIdentity { get; }

        long Rows { get; }

        long Columns { get; }

        T this[long rowIndex, long columnIndex] { get; set; }

        #endregion

        #region Essential partial matrix operations
        /// <summary>
        /// Strides step through elements, so a stride of 2 takes every other row or column.
        /// </summary>
        IMatrix<T> GetPartial(long rowStartIndex, long columnStartIndex, long rowLength, long columnLength, long rowStride = 1, long columnStride = 1);

        IMatrix<T> GetPartial(PartialMask mask);

        IBlockMatrix<T> Split(long[] rowBlockLength, long[] columnBlockLength);

        /// <summary>
        /// Returns a block matrix with the specified blocks; if no split is possible, the normal getpartial is returned.
        /// </summary>
        IBlockMatrix<T> WeakSplit(long[] rowBlockLength, long[] columnBlockLength);
        #endregion

        #region Vector operations
        /// <summary>
        /// Multiplies the specified vector from left with this matrix, writes the result to the specified buffer and returns it
        /// </summary>
        /// <returns>The result of the multiplication, same as resultTarget</returns>
        IVector<T> MultiplyFromLeft(IVector<T> leftOperand, IVector<T> resultTarget);

        /// <summary>
        /// Multiplies the specified vector from right with this matrix, writes the result to the specified buffer and returns it
        /// </summary>
        IVector<T> MultiplyFromRight(IVector<T> rightOperand, IVector<T> resultTarget);

        /// <summary>
        /// Multiplies the specified vector from left with this matrix, accumulates it with given vector, i.e. <code>c:=Ab+cf</code>.
        /// </summary>
        /// <returns>the accumulated vector, resultTarget</returns>
        IVector<T> AccumulateMultiplyFromLeft(IVector<T> leftOperand, IVector<T> resultTarget, double scaleFactor = 1.0);

        /// <summary>
        /// Multiplies the specified vector from right with this matrix, accumulates it with given vector, i.e. <code>c:=Abf</code>.
        /// </summary>
        IVector<T> AccumulateMultiplyFromRight(IVector<T> rightOperand, IVector<T> resultTarget, double scaleFactor = 1.0);

        /// <summary>
        /// Returns the scalar product of the given column with the vector, without building the
        /// column as a separate vector.
        /// </summary>
        T ScalarProductWithColumn(long columnIndex, IVector<T> vector);
        #endregion

        #region Geometric operations
        IMatrix<T> Add(IMatrix<T> toAdd, double scaleFactor = 1.0);

        IMatrix<T> Add(IMatrix<T> toAdd, IMatrix<T> resultTarget, double scaleFactor = 1.0);

        IMatrix<T> Scale(double scaleFactor);

        IMatrix<T> Scale(double scaleFactor, IMatrix<T> resultTarget);

        /// <summary>
        /// Adds this matrix, multiplied by scaleFactor, into resultTarget and returns resultTarget.
        /// </summary>
        IMatrix<T> Accumulate(IMatrix<T> resultTarget, double scaleFactor = 1.0);

        IMatrix<T> Clear();
        #endregion

        IVector<T> GetRow(long rowIndex);

        IVector<T> GetColumn(long columnIndex);

        IVector<T> GetDiagonal();

        IMatrix<T> ToNormalizedLinearSystem();

        /// <summary>
        /// When safe is true the implementation may check or copy before it puts in the new
        /// diagonal.
        /// </summary>
        IMatrix<T> ToMatrixWithDiagonal(IVector<T> diagonal, bool safe = true);
    }

}
