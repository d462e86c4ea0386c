/*
 * Presents a matrix whose last column reads as constant ones while every other element passes
 * through to the wrapped matrix. In strict mode, the bottom-right corner reads as zero instead.
 * Partial views rewrap the nested result only when they still include the last column, carrying
 * strictness over as far as it applies.
 */
namespace WELSATRO.Analysis.Common.Math.Matrix
{
    using WELSATRO.Analysis.Common.Math.Exceptions;
    using WELSATRO.Analysis.Common.Math.Operations;

    using PeterO.Numbers;

    internal class NormalizedLinearSystemWrapperOfHighPrecision : AbstractMatrix<EFloat>
    {
        private readonly IMatrix<EFloat> originalMatrix;
        /// <summary>
        /// When set, the bottom-right element reads as zero instead of one.
        /// </summary>
        private readonly bool strict;

        public IMatrix<EFloat> OriginalMatrix
        {
            get
            {
                return this.originalMatrix;
            }
        }

        public bool IsStrict
        {
            get
            {
                return this.strict;
            }
        }

        public NormalizedLinearSystemWrapperOfHighPrecision(OperationContext operationContext, IMatrix<EFloat> originalMatrix, bool strict = false)
            : base(operationContext)
        {
            this.originalMatrix = originalMatrix;
            this.strict = strict;
        }

        public override long Rows
        {
            get
            {
                return this.originalMatrix.Rows;
            }
        }

        public override long Columns
        {
            get
            {
                return this.originalMatrix.Columns;
            }
        }

        public override EFloat this[long rowIndex, long columnIndex]
        {
            get
            {
                // Only the last column is replaced; reads anywhere else see the wrapped matrix
                // unchanged.
                if (columnIndex == this.originalMatrix.Columns - 1)
                {
                    if (rowIndex == this.originalMatrix.Rows - 1 && this.strict)
                    {
                        return EFloat.Zero;
                    }

                    return EFloat.One;
                }

                return this.originalMatrix[rowIndex, columnIndex];
            }

            set
            {
                // The last column is computed, not stored, so writes to it throw; all other writes
                // reach the wrapped matrix.
                if (columnIndex == this.Columns - 1)
                {
                    throw new OperationNotSupportedException("Last column is constant.");
                }

                this.originalMatrix[rowIndex, columnIndex] = value;
            }
        }

        public override IMatrix<EFloat> GetPartial(PartialMask mask)
        {
            IMatrix<EFloat> nestedMatrix = this.originalMatrix.GetPartial(mask);

            // In a square matrix, no element of the last column lies strictly below the diagonal,
            // so this view has no constant column to add.
            if (mask == PartialMask.StrictLowerTriangular)
            {
                return nestedMatrix;
            }

            // The bottom-right corner sits on the diagonal of a square matrix, so a mask without
            // the diagonal makes it read zero.
            bool strict = (mask & PartialMask.Diagonal) == 0;

            return new NormalizedLinearSystemWrapperOfHighPrecision(this.OperationContext, nestedMatrix, strict);
        }

        public override IMatrix<EFloat> GetPartial(long rowStartIndex, long columnStartIndex, long rowLength, long columnLength, long rowStride = 1, long columnStride = 1)
        {
            IMatrix<EFloat> nestedMatrix = this.originalMatrix.GetPartial(rowStartIndex, columnStartIndex, rowLength, columnLength, rowStride, columnStride);
            
            // The last selected column is start + stride × (length − 1). With 10 columns, start 2,
            // stride 3 and length 3, that is 8, below 9, so no constant column is included.
            if (columnStartIndex + columnStride * (columnLength - 1) < this.originalMatrix.Columns - 1L)
            {
                return nestedMatrix;
            }

            // Strictness carries over only if this wrapper is strict and the selection reaches the
            // last row, which holds the zero corner.
            bool strict = this.strict && rowStartIndex + rowStride * (rowLength - 1) == this.originalMatrix.Rows - 1L;

            return new NormalizedLinearSystemWrapperOfHighPrecision(this.OperationContext, nestedMatrix, strict);
        }
    }
}
