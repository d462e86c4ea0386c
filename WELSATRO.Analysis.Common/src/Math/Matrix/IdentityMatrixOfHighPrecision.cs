/*
 * Serves an identity matrix of EFloat values without storage and can combine itself with a
 * diagonal.
 */
namespace WELSATRO.Analysis.Common.Math.Matrix
{
    using WELSATRO.Analysis.Common.Math.Exceptions;
    using WELSATRO.Analysis.Common.Math.Operations;
    using WELSATRO.Analysis.Common.Math.Vector;

    using PeterO.Numbers;

    public class IdentityMatrixOfHighPrecision : AbstractMatrix<EFloat>
    {
        public IdentityMatrixOfHighPrecision(OperationContext operationContext, long size)
            : base(operationContext)
        {
            // Always square; size sets both dimensions.
            this.Rows = size;
            this.Columns = size;
        }

        public override bool IsIdentity
        {
            get
            {
                return true;
            }
        }

        public override long Rows { get; }

        public override long Columns { get; }

        public override EFloat this[long rowIndex, long columnIndex]
        {
            get
            {
                if (rowIndex != columnIndex)
                {
                    return EFloat.Zero;
                }

                return EFloat.One;
            }

            set
            {
                // The identity is fixed, so writes are refused.
                throw new OperationNotSupportedException();
            }
        }

        /// <summary>
        /// Builds this identity plus a diagonal matrix over the given vector as a lazy linear
        /// combination with both weights 1, rather than copying values into a new matrix.
        /// </summary>
        public override IMatrix<EFloat> ToMatrixWithDiagonal(IVector<EFloat> diagonal, bool safe = true)
        {
            ILinearCombinationMatrix<EFloat> sum = Matrices.LinearCombination(
                this.Rows,
                this.Columns, 
                new[] { Matrices.WithWeight(this, 1), Matrices.WithWeight(new DiagonalMatrixOfHighPrecision(this.OperationContext, diagonal), 1.0) }, 
                this.OperationContext);

            // Index 1 is the diagonal term in the array above. The linear combination indexers in
            // these files read diagonal elements from that term alone.
            sum.IndexOfDiagonal = 1;

            return sum;
        }
    }
}
