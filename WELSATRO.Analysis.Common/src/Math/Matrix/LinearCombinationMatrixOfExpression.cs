/*
 * Evaluates a weighted sum of expression-tree matrices as a new expression per element. It skips
 * terms with weight 0 and leaves weight-1 terms unmultiplied, so the resulting expressions stay
 * small. Writes throw.
 */
namespace WELSATRO.Analysis.Common.Math.Matrix
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    using WELSATRO.Analysis.Common.Math.Exceptions;
    using WELSATRO.Analysis.Common.Math.Operations;

    using ZetaModelChecker.TemporalLogics.Arithmetic;
    using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
    using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

    internal class LinearCombinationMatrixOfExpression : LinearCombinationMatrix<Expression>
    {
        /// <summary>
        /// Supplies the zero expression and the constant expressions for weights.
        /// </summary>
        private readonly IConstantProvider constantProvider;

        public LinearCombinationMatrixOfExpression(OperationContext operationContext, long rows, long columns, IConstantProvider constantProvider)
            : base(operationContext, rows, columns)
        {
            this.constantProvider = constantProvider;
        }

        public LinearCombinationMatrixOfExpression(OperationContext operationContext, long rows, long columns, IEnumerable<IWeightedMatrix<Expression>> matrices, IConstantProvider constantProvider)
            : base(operationContext, rows, columns, matrices)
        {
            this.constantProvider = constantProvider;
        }

        public override Expression this[long rowIndex, long columnIndex]
        {
            get
            {
                // With IndexOfDiagonal set, a diagonal element is built from that single term, and
                // the other terms add nothing there.
                if (this.IndexOfDiagonal >= 0 && rowIndex == columnIndex)
                {
                    IWeightedMatrix<Expression> weightedMatrix = this.Terms[this.IndexOfDiagonal];

                    // Weight 0 yields the zero constant without reading the term's matrix.
                    if (weightedMatrix.Weight == 0)
                    {
                        return this.constantProvider.Zero();
                    }

                    // Weight 1 returns the element as is, with no multiplication node.
                    if (weightedMatrix.Weight == 1)
                    {
                        return weightedMatrix.Matrix[rowIndex, columnIndex];
                    }

                    return weightedMatrix.Matrix[rowIndex, columnIndex] * this.constantProvider.Value(weightedMatrix.Weight);
                }

                // Starting from zero means an empty term list yields the zero constant.
                Expression result = this.constantProvider.Zero();

                for (int i = 0; i < this.Terms.Count; i++)
                {
                    IWeightedMatrix<Expression> term = this.Terms[i];

                    // Zero weights are skipped, so a term of weight 0 is never read.
                    if (term.Weight != 0)
                    {
                        if (term.Weight == 1)
                        {
                            result += term.Matrix[rowIndex, columnIndex];
                        }
                        else
                        {
                            // Other weights become a constant factor placed in front of the
                            // element.
                            result += this.constantProvider.Value(term.Weight) * term.Matrix[rowIndex, columnIndex];
                        }
                    }
                }

                return result;
            }

            set
            {
                throw new OperationNotSupportedException();
            }
        }
    }
}
