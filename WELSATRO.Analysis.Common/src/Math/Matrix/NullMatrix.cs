/*
 * Represents a rows by columns matrix in which every entry has one value, nullValue, which is
 * default(T) unless given. It stores no values and cannot be written. Its partial views, rows,
 * columns and diagonal are new constant objects or this same instance.
 */
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    /// <summary>
    ///     Null matrix
    /// </summary>
    internal sealed class NullMatrix<T> : AbstractMatrix<T>
    {
        #region Fields

        private readonly long rows;
        private readonly long columns;
        /// <summary>
        /// Every entry reads as this value; it is carried into partial views too.
        /// </summary>
        private readonly T nullValue;

        #endregion

        #region Properties

        public override bool IsZero
        {
            // Returns true whatever nullValue is, without looking at it.
            get { return true; }
        }

        #endregion

        #region Constructor

        public NullMatrix(OperationContext operationContext, long rows, long columns, T nullValue = default(T))
            : base(operationContext)
        {
            this.rows = rows;
            this.columns = columns;
            this.nullValue = nullValue;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Number of rows
        /// </summary>
        public override long Rows
        {
            get { return rows; }
        }

        /// <summary>
        ///     Number of columns
        /// </summary>
        public override long Columns
        {
            get { return columns; }
        }

        #endregion

        #region Methods

        public override T this[long rowIndex, long columnIndex]
        {
            get { return nullValue; }
            set { throw new OperationNotSupportedException(); }
        }

        /// <summary>
        /// The view size is rowLength by columnLength, whatever the stride. It keeps the same
        /// nullValue as this matrix.
        /// </summary>
        public override IMatrix<T> GetPartial(long rowStartIndex, long columnStartIndex, long rowLength,
                                              long columnLength, long rowStride = 1, long columnStride = 1)
        {
            return new NullMatrix<T>(OperationContext, rowLength, columnLength, nullValue);
        }

        public override IMatrix<T> GetPartial(PartialMask mask)
        {
            // Every region already holds the same value, so any mask returns this same instance.
            return this;
        }

        public override IVector<T> GetColumn(long columnIndex)
        {
            // A column runs down the rows, so its length is rows; a row's length below is columns.
            return Vectors.Constant(rows, nullValue);
        }

        public override IVector<T> GetRow(long rowIndex)
        {
            return Vectors.Constant(columns, nullValue);
        }

        public override IVector<T> GetDiagonal()
        {
            // A diagonal is defined only for a square matrix, so a non-square shape throws.
            if (rows != columns)
            {
                throw new LengthMismatchException();
            }
            return Vectors.Constant(rows, nullValue);
        }

        #endregion
    }
}
