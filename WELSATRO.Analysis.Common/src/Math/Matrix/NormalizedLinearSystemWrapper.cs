/*
 * Presents a double matrix as a linear system whose last column is constant. That column reads
 * 1.0, except that in strict mode its bottom entry reads 0.0; all other entries come from the
 * wrapped matrix. Partial views carry the wrapper along only when they still reach that last
 * column. The strict flag is carried over or reset for each kind of view.
 */
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    /// <summary>
    ///     A matrix from a normalized linear system with the right hand sides as the last column
    /// </summary>
    internal sealed class NormalizedLinearSystemWrapper : AbstractMatrix<double>
    {
        #region Fields

        private readonly IMatrix<double> originalMatrix;
        /// <summary>
        /// When true, the bottom-right entry reads 0.0 instead of 1.0.
        /// </summary>
        private readonly bool strict;

        #endregion

        #region Properties

        public IMatrix<double> OriginalMatrix
        {
            get { return originalMatrix; }
        }

        public bool IsStrict
        {
            get { return strict; }
        }

        #endregion

        #region Constructor

        public NormalizedLinearSystemWrapper(OperationContext operationContext, IMatrix<double> originalMatrix,
                                             bool strict = false)
            : base(operationContext)
        {
            this.originalMatrix = originalMatrix;
            this.strict = strict;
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

        public override double this[long rowIndex, long columnIndex]
        {
            get
            {
                // The stored values in the wrapped matrix's last column are never read; that
                // column is replaced by the constants.
                if (columnIndex == originalMatrix.Columns - 1)
                {
                    return rowIndex == originalMatrix.Rows - 1 && strict ? 0.0 : 1.0;
                }
                return originalMatrix[rowIndex, columnIndex];
            }
            set
            {
                if (columnIndex == Columns - 1)
                {
                    // The last column is computed, not stored, so writing to it would have no
                    // effect and is rejected.
                    throw new OperationNotSupportedException("Last column is constant.");
                }
                originalMatrix[rowIndex, columnIndex] = value;
            }
        }

        public override IMatrix<double> GetPartial(PartialMask mask)
        {
            var newOriginal = originalMatrix.GetPartial(mask);
            // For exactly the strict lower mask, the masked wrapped matrix is returned without the
            // wrapper, so its own last column is used unchanged.
            if (mask == PartialMask.StrictLowerTriangular)
            {
                return newOriginal;
            }
            // Strict mode in the result depends only on whether the mask leaves out the diagonal;
            // the current strict setting is not consulted.
            var newStrict = (mask & PartialMask.Diagonal) == 0;
            return new NormalizedLinearSystemWrapper(OperationContext, newOriginal, newStrict);
        }

        public override IMatrix<double> GetPartial(long rowStartIndex, long columnStartIndex,
                                                   long rowLength, long columnLength,
                                                   long rowStride = 1, long columnStride = 1)
        {
            var newOriginal = originalMatrix.GetPartial(rowStartIndex, columnStartIndex, rowLength, columnLength,
                                                        rowStride, columnStride);
            // The last column the view takes is start + stride·(length − 1). With 5 columns, start
            // 0, stride 2 and length 3 it is 4, so the view reaches the constant column and is
            // wrapped again. A view that stops earlier gets the plain partial of the wrapped
            // matrix.
            if (columnStartIndex + columnStride*(columnLength - 1) < originalMatrix.Columns - 1)
            {
                return newOriginal;
            }
            // Strict mode survives only if it was set and the view's last row is the last row of
            // the wrapped matrix, where the 0.0 entry lies.
            var newStrict = strict && rowStartIndex + rowStride*(rowLength - 1) == originalMatrix.Rows - 1;
            return new NormalizedLinearSystemWrapper(OperationContext, newOriginal, newStrict);
        }

        public override IMatrix<double> ToNormalizedLinearSystem()
        {
            // Strict mode hands over to the wrapped matrix, and this wrapper is not part of the
            // result. Non-strict mode already has the normalized form, so it returns itself.
            return strict ? originalMatrix.ToNormalizedLinearSystem() : this;
        }

        #endregion
    }
}
