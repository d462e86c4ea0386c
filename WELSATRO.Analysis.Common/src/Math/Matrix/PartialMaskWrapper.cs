/*
 * Gives a read-only view of another matrix that shows only the regions named by a mask: diagonal,
 * strict upper triangle or strict lower triangle. Positions outside those regions read a default
 * value. The view keeps a reference to the original matrix, so later changes to it are seen
 * through the view.
 */
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    /// <summary>
    ///     Wrapper for partial mask
    /// </summary>
    internal sealed class PartialMaskWrapper<T> : AbstractMatrix<T>
    {
        #region Fields

        private readonly AbstractMatrix<T> originalMatrix;
        private readonly PartialMask mask;
        private readonly T defaultValue;

        #endregion

        #region Constructor

        /// <summary>
        /// Uses default(T) for the positions the mask hides.
        /// </summary>
        public PartialMaskWrapper(OperationContext operationContext, AbstractMatrix<T> originalMatrix, PartialMask mask)
            : this(operationContext, originalMatrix, mask, default(T))
        {
        }

        public PartialMaskWrapper(OperationContext operationContext, AbstractMatrix<T> originalMatrix, PartialMask mask, T defaultValue)
            : base(operationContext)
        {
            this.originalMatrix = originalMatrix;
            this.mask = mask;
            this.defaultValue = defaultValue;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Number of rows
        /// </summary>
        public override long Rows
        {
            get { return originalMatrix.Rows; }
        }

        /// <summary>
        ///     Number of columns
        /// </summary>
        public override long Columns
        {
            get { return originalMatrix.Columns; }
        }

        #endregion

        #region Methods

        public override T this[long rowIndex, long columnIndex]
        {
            get
            {
                // The region is chosen by comparing the indexes. With a mask that holds only the
                // diagonal, (2, 1) is in the lower region and reads defaultValue, while (1, 1)
                // reads the original entry.
                if (rowIndex == columnIndex && (mask & PartialMask.Diagonal) == 0)
                {
                    return defaultValue;
                }
                if (rowIndex < columnIndex && (mask & PartialMask.StrictUpperTriangular) == 0)
                {
                    return defaultValue;
                }
                if (rowIndex > columnIndex && (mask & PartialMask.StrictLowerTriangular) == 0)
                {
                    return defaultValue;
                }
                return originalMatrix[rowIndex, columnIndex];
            }
            // The view does not pass writes on to the original matrix; every write throws.
            set { throw new OperationNotSupportedException(); }
        }

        #endregion
    }
}
