/*
 * Multiplies a vector from the left by a NormalizedLinearSystemWrapper. The wrapped OriginalMatrix
 * fills target, then target's last entry, at Columns - 1, is replaced by the sum of the operand's
 * entries. That makes the last column act as all ones, or ones on every row but the last when
 * IsStrict is set. The accumulate variant follows the same two steps with scaling.
 */
using System;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Math.Operations.Marker;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    class NormalizedLinearSystemOperations :
        IVectorMatrixMultiplyFromLeftOperation<double>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<double>
    {
        void IVectorMatrixMultiplyFromLeftOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand, IVector<double> target)
        {
            var data = (NormalizedLinearSystemWrapper)@base;

            data.OriginalMatrix.MultiplyFromLeft(operand, target);
            target[@base.Columns - 1] = NormalizedLinearSystemOperations.ScalarProductWithLastColumn(
                data.IsStrict,
                operand);
        }

        void IVectorMatrixAccumulateMultiplyFromLeftOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand, IVector<double> target, double scaleFactor)
        {
            var data = (NormalizedLinearSystemWrapper)@base;
            // The last entry is saved before the wrapped matrix accumulates. It is then rebuilt
            // from its prior value plus the scaled sum, so whatever the wrapped call leaves there
            // is discarded.
            var oldValue = target[@base.Columns - 1];
            data.OriginalMatrix.AccumulateMultiplyFromLeft(operand, target, scaleFactor);
            target[@base.Columns - 1] = oldValue +
                NormalizedLinearSystemOperations.ScalarProductWithLastColumn(
                    data.IsStrict, operand) * scaleFactor;
        }

        /// <summary>
        /// Sums all operand entries, or all but the last when strict. Example: operand (2, 3, 5)
        /// gives 10, or 5 when strict. An empty operand gives 0 either way, because a count of -1
        /// runs no loop.
        /// </summary>
        internal static double ScalarProductWithLastColumn(bool strict, IVector<double> operand)
        {
            long definedRows = strict ? operand.Length - 1 : operand.Length;
            double dot = 0;
            for (long i = 0; i < definedRows; i++)
                dot += operand[i];
            return dot;
        }
    }
}
