/*
 * Evaluates a weighted sum of EFloat matrices lazily, one element at a time, without storing
 * results; writes throw.
 */
namespace WELSATRO.Analysis.Common.Math.Matrix
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using WELSATRO.Analysis.Common.Math.Exceptions;
    using WELSATRO.Analysis.Common.Math.Operations;

    using PeterO.Numbers;

    internal class HighPrecisionLinearCombinationMatrix : LinearCombinationMatrix<EFloat>
    {
        public HighPrecisionLinearCombinationMatrix(OperationContext operationContext, long rows, long columns)
            : base(operationContext, rows, columns)
        {
        }

        public HighPrecisionLinearCombinationMatrix(OperationContext operationContext, long rows, long columns,
            IEnumerable<IWeightedMatrix<EFloat>> matrices)
            : base(operationContext, rows, columns, matrices)
        {
        }

        public override EFloat this[long rowIndex, long columnIndex]
        {
            get
            {
                // When IndexOfDiagonal names a term, a diagonal element comes from that term
                // alone, scaled by its weight, and every other term is ignored there.
                if (this.IndexOfDiagonal >= 0 && rowIndex == columnIndex)
                {
                    IWeightedMatrix<EFloat> weightedMatrix = this.Terms[this.IndexOfDiagonal];

                    return weightedMatrix.Matrix[rowIndex, columnIndex].Multiply(EFloat.FromDouble(weightedMatrix.Weight), Precision.Context);
                }

                // Off-diagonal elements, or all elements when no diagonal term is set, sum every
                // term; with no terms the result stays zero.
                EFloat result = 0;

                for (int i = 0; i < this.Terms.Count; i++)
                {
                    IWeightedMatrix<EFloat> term = this.Terms[i];

                    // The double weight is converted exactly to EFloat, and both the product and
                    // the running sum are rounded to Precision.Context at each step.
                    result = result.Add(EFloat.FromDouble(term.Weight).Multiply(term.Matrix[rowIndex, columnIndex], Precision.Context), Precision.Context);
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
