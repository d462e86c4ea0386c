/*
 * Double-valued vector operations for the case where the base vector is an IdentityVector. They
 * are worked out from its NonzeroIndex alone instead of walking every element. All methods except
 * the sum and L1 norm cast the base to IdentityVector first, so any other vector type throws
 * InvalidCastException there. The results treat the base as a vector holding 1 at NonzeroIndex and
 * 0 elsewhere. That is why the scalar product reads a single operand entry and the sum and L1 norm
 * are constant.
 */
using System;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    internal class IdentityVectorBaseOperations
        : IVectorAddOperation<double>,
        IVectorScaleOperation<double>,
        IVectorAccumulateOperation<double>,
        IVectorElementwiseMultiplyOperation<double>,
        IVectorAccumulateElementwiseMultiplyOperation<double>,
        IVectorScalarProductOperation<double>,
        IVectorSumElementsOperation<double>,
        IVectorL1NormOperation<double>
    {
        void IVectorAddOperation<double>.Invoke(IVector<double> @base, IVector<double> operand, IVector<double> target, double scaleFactor)
        {
            IdentityVector baseVector = (IdentityVector)@base;

            // Target becomes operand plus scaleFactor at NonzeroIndex: operand (2, 3, 4), index 1
            // and scale 5 give (2, 8, 4).
            Vectors.Set<double>(target, operand);
            target[baseVector.NonzeroIndex] += scaleFactor;
        }

        void IVectorScaleOperation<double>.Invoke(IVector<double> @base, IVector<double> target, double scaleFactor)
        {
            IdentityVector baseVector = (IdentityVector)@base;

            // Zeroes the first Length entries so only NonzeroIndex keeps a value, giving
            // scaleFactor times the unit vector.
            target.Clear(baseVector.Length);
            target[baseVector.NonzeroIndex] = scaleFactor;
        }

        void IVectorAccumulateOperation<double>.Invoke(IVector<double> @base, IVector<double> target, double scaleFactor)
        {
            IdentityVector baseVector = (IdentityVector)@base;

            // Only one entry of target changes; all other entries keep their existing values.
            target[baseVector.NonzeroIndex] += scaleFactor;
        }

        void IVectorElementwiseMultiplyOperation<double>.Invoke(IVector<double> @base, IVector<double> operand, IVector<double> target)
        {
            IdentityVector baseVector = (IdentityVector)@base;

            target.Clear(baseVector.Length);
            // The elementwise product with the unit vector keeps just operand's entry at
            // NonzeroIndex.
            target[baseVector.NonzeroIndex] = operand[baseVector.NonzeroIndex];
        }

        void IVectorAccumulateElementwiseMultiplyOperation<double>.Invoke(IVector<double> @base, IVector<double> operand, IVector<double> target, double scaleFactor)
        {
            IdentityVector baseVector = (IdentityVector)@base;

            target[baseVector.NonzeroIndex] += operand[baseVector.NonzeroIndex] * scaleFactor;
        }

        double IVectorScalarProductOperation<double>.Invoke(IVector<double> @base, IVector<double> operand)
        {
            IdentityVector baseVector = (IdentityVector)@base;
            return operand[baseVector.NonzeroIndex];
        }

        double IVectorSumElementsOperation<double>.Invoke(IVector<double> @base)
        {
            // Constant regardless of Length; the base is not cast here, so no type check happens.
            return 1.0d;
        }

        double IVectorL1NormOperation<double>.Invoke(IVector<double> @base)
        {
            return 1.0d;
        }
    }
}
