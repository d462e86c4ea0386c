/*
 * Serves an identity matrix of expression-tree elements without storing anything: zero constants
 * off the diagonal, one on it.
 */
namespace WELSATRO.Analysis.Common.Math.Matrix
{
    using WELSATRO.Analysis.Common.Math.Exceptions;
    using WELSATRO.Analysis.Common.Math.Operations;

    using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
    using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

    public class IdentityMatrixOfExpression : AbstractMatrix<Expression>
    {
        public IdentityMatrixOfExpression(OperationContext operationContext, long size)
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

        public override Expression this[long rowIndex, long columnIndex]
        {
            get
            {
                if (rowIndex != columnIndex)
                {
                    return ConstantValue.Create(0);
                }

                return ConstantValue.Create(1);
            }

            set
            {
                // The identity is fixed, so writes are refused.
                throw new OperationNotSupportedException();
            }
        }
    }
}
