/*
 * Implements vector operations for an IdentityVectorOfHighPrecision base, treated as a unit vector
 * with a single entry of one at NonzeroIndex. Because of that, each operation touches only that
 * index instead of looping. Every method casts the base to that type, so any other base throws
 * InvalidCastException. EFloat arithmetic rounds through the stored EContext, and double scale
 * factors are converted to EFloat first.
 */
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation {
    class IdentityVectorBaseOperationsOfHighPrecision : IVectorAddOperation<EFloat>, IVectorScaleOperation<EFloat>, IVectorAccumulateOperation<EFloat>, IVectorElementwiseMultiplyOperation<EFloat>, IVectorAccumulateElementwiseMultiplyOperation<EFloat>, IVectorScalarProductOperation<EFloat>, IVectorSumElementsOperation<EFloat>, IVectorL1NormOperation<EFloat> {
        private readonly EContext context;

        public IdentityVectorBaseOperationsOfHighPrecision(EContext context) {
            this.context = context;
        }

        void IVectorAddOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor) {
            var identityBase = (IdentityVectorOfHighPrecision)@base;
            Vectors.Set(target, operand);
            // operand + scaleFactor*e_k differs from operand only at k, so scaleFactor is added
            // there after the copy. For example, operand (1,2,3) with k=1 and scale 0.5 gives
            // (1,2.5,3).
            target[identityBase.NonzeroIndex] = target[identityBase.NonzeroIndex].Add(EFloat.FromDouble(scaleFactor), this.context);
        }

        void IVectorScaleOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> target, double scaleFactor) {
            var identityBase = (IdentityVectorOfHighPrecision)@base;
            // scaleFactor*e_k is zero everywhere except k, so target is cleared up to the base's
            // length and then scaleFactor is written at NonzeroIndex.
            target.Clear(identityBase.Length);
            target[identityBase.NonzeroIndex] = EFloat.FromDouble(scaleFactor);
        }

        void IVectorAccumulateOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> target, double scaleFactor) {
            var identityBase = (IdentityVectorOfHighPrecision)@base;
            // Adding scaleFactor*e_k to target changes only index k.
            target[identityBase.NonzeroIndex] = target[identityBase.NonzeroIndex].Add(EFloat.FromDouble(scaleFactor), this.context);
        }

        void IVectorElementwiseMultiplyOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target) {
            var identityBase = (IdentityVectorOfHighPrecision)@base;
            target.Clear(identityBase.Length);
            // Elementwise, e_k times operand keeps only operand[k]; every other entry of target is
            // cleared first.
            target[identityBase.NonzeroIndex] = operand[identityBase.NonzeroIndex];
        }

        void IVectorAccumulateElementwiseMultiplyOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor) {
            var identityBase = (IdentityVectorOfHighPrecision)@base;
            // Adds operand[k]*scaleFactor at index k only, rounding both the multiply and the add
            // through the context.
            target[identityBase.NonzeroIndex] = target[identityBase.NonzeroIndex].Add(operand[identityBase.NonzeroIndex].Multiply((EFloat)scaleFactor, this.context), this.context);
        }

        EFloat IVectorScalarProductOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> operand) {
            var identityBase = (IdentityVectorOfHighPrecision)@base;
            // The dot product of e_k with any operand is operand[k].
            return operand[identityBase.NonzeroIndex];
        }

        /// <summary>
        /// A unit vector's entries sum to one and its L1 norm is one, so neither method reads the
        /// vector.
        /// </summary>
        EFloat IVectorSumElementsOperation<EFloat>.Invoke(IVector<EFloat> @base) => EFloat.One;
        EFloat IVectorL1NormOperation<EFloat>.Invoke(IVector<EFloat> @base) => EFloat.One;
    }
}
