/*
 * EFloat version of the normalized linear system product. The wrapped OriginalMatrix handles the
 * real columns, and the last column is the sum of the operand's entries, leaving out the final
 * entry when IsStrict is set. That sum is built with EFloat Add under the constructor's EContext.
 * The accumulate variant saves the last entry, lets the wrapped matrix accumulate, then writes
 * back the saved value plus the sum times scaleFactor.
 */
using System;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    class NormalizedLinearSystemOperationsOfHighPrecision :
        IVectorMatrixMultiplyFromLeftOperation<EFloat>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>
    {
        /// <summary>
        /// Rounding context for the sum, the scaling and the final add on the last entry.
        /// </summary>
        private readonly EContext context;

        public NormalizedLinearSystemOperationsOfHighPrecision(EContext context)
        {
            this.context = context;
        }

        void IVectorMatrixMultiplyFromLeftOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target)
        {
            var data = (NormalizedLinearSystemWrapperOfHighPrecision)@base;

            data.OriginalMatrix.MultiplyFromLeft(operand, target);
            target[@base.Columns - 1] = NormalizedLinearSystemOperationsOfHighPrecision.ScalarProductWithLastColumn(
                data.IsStrict,
                operand, context);
        }

        void IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            var data = (NormalizedLinearSystemWrapperOfHighPrecision)@base;
            // Saved before the wrapped call so the last entry ends as its prior value plus the
            // scaled sum, whatever the wrapped matrix wrote there.
            var oldValue = target[@base.Columns - 1];
            data.OriginalMatrix.AccumulateMultiplyFromLeft(operand, target, scaleFactor);
            // scaleFactor becomes an EFloat through FromDouble. The product and the addition are
            // each rounded by the context.
            target[@base.Columns - 1] = oldValue.Add(
                NormalizedLinearSystemOperationsOfHighPrecision.ScalarProductWithLastColumn(
                    data.IsStrict, operand, context).Multiply(EFloat.FromDouble(scaleFactor), context), context);
        }

        /// <summary>
        /// Each Add is rounded by the context in turn, so the result can depend on summation order
        /// when the context limits precision. Strict leaves out the last operand entry. An empty
        /// operand returns zero.
        /// </summary>
        internal static EFloat ScalarProductWithLastColumn(bool strict, IVector<EFloat> operand, EContext context)
        {
            long definedRows = strict ? operand.Length - 1 : operand.Length;
            var dot = EFloat.Zero;
            for (long i = 0; i < definedRows; i++)
                dot = dot.Add(operand[i], context);
            return dot;
        }
    }
}
