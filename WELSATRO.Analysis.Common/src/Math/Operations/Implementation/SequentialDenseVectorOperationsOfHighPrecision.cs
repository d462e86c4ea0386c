/*
 * Implements the vector-only operations on EFloat with one shared EContext for every Add and
 * Multiply. Scaled operations convert the double factor to EFloat and take a shorter path when it
 * is exactly one. Reductions feed each term to MathUtil.KahanSum and add the final compensation at
 * the end. Clearing a whole vector is routed through the first-N clear, using the vector's full
 * length.
 */
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    internal class SequentialDenseVectorOperationsOfHighPrecision :
        IVectorAddOperation<EFloat>, IVectorScaleOperation<EFloat>, IVectorAccumulateOperation<EFloat>,
        IVectorElementwiseMultiplyOperation<EFloat>, IVectorAccumulateElementwiseMultiplyOperation<EFloat>,
        IVectorClearOperation<EFloat>, IVectorClearFirstNOperation<EFloat>,
        IVectorScalarProductOperation<EFloat>,
        IVectorSumElementsOperation<EFloat>, IVectorL1NormOperation<EFloat>
    {
        /// <summary>
        /// Sets the precision and rounding used by every Add, Multiply and Abs below.
        /// </summary>
        private readonly EContext context;

        public SequentialDenseVectorOperationsOfHighPrecision(EContext context)
        {
            this.context = context;
        }

        void IVectorAddOperation<EFloat>.Invoke(
            IVector<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            var scaleFactorValue = EFloat.FromDouble(scaleFactor);
            // Only a factor whose double value is exactly 1.0 matches, because FromDouble keeps
            // the binary value exactly.
            if (scaleFactorValue.CompareTo(EFloat.One) == 0)
            {
                for (long index = 0; index < @base.Length; ++index)
                {
                    target[index] = @base[index].Add(operand[index], context);
                }

                return;
            }

            for (long index = 0; index < @base.Length; ++index)
            {
                // The scaled operand is rounded once, then rounded again when it is added to base.
                target[index] = @base[index].Add(operand[index].Multiply(scaleFactorValue, context), context);
            }
        }

        void IVectorScaleOperation<EFloat>.Invoke(
            IVector<EFloat> @base, IVector<EFloat> target, double scaleFactor)
        {
            var scaleFactorValue = EFloat.FromDouble(scaleFactor);
            if (scaleFactorValue.CompareTo(EFloat.One) == 0)
            {
                for (long index = 0; index < @base.Length; ++index)
                {
                    // Copies skip the context, so values are not rounded here, unlike in the
                    // scaling branch below.
                    target[index] = @base[index];
                }

                return;
            }

            for (long index = 0; index < @base.Length; ++index)
            {
                target[index] = @base[index].Multiply(scaleFactorValue, context);
            }
        }

        void IVectorAccumulateOperation<EFloat>.Invoke(
            IVector<EFloat> @base, IVector<EFloat> target, double scaleFactor)
        {
            var scaleFactorValue = EFloat.FromDouble(scaleFactor);
            if (scaleFactorValue.CompareTo(EFloat.One) == 0)
            {
                for (long index = 0; index < @base.Length; ++index)
                {
                    // target is read before it is written, so it must hold valid values before the
                    // call.
                    target[index] = target[index].Add(@base[index], context);
                }

                return;
            }

            for (long index = 0; index < @base.Length; ++index)
            {
                target[index] = target[index].Add(@base[index].Multiply(scaleFactorValue, context), context);
            }
        }

        void IVectorElementwiseMultiplyOperation<EFloat>.Invoke(
            IVector<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target)
        {
            for (long index = 0; index < @base.Length; ++index)
            {
                target[index] = @base[index].Multiply(operand[index], context);
            }
        }

        void IVectorAccumulateElementwiseMultiplyOperation<EFloat>.Invoke(
            IVector<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            var scaleFactorValue = EFloat.FromDouble(scaleFactor);
            if (scaleFactorValue.CompareTo(EFloat.One) == 0)
            {
                for (long index = 0; index < @base.Length; ++index)
                {
                    target[index] = target[index].Add(@base[index].Multiply(operand[index], context), context);
                }

                return;
            }

            for (long index = 0; index < @base.Length; ++index)
            {
                // Product, scaling and addition are each rounded in turn, so every element goes
                // through three roundings.
                target[index] = target[index].Add(
                    @base[index].Multiply(operand[index], context).Multiply(
                        scaleFactorValue, context),
                    context);
            }
        }

        /// <summary>
        /// Delegates to the first-N clear with the full length, so both operations share one
        /// zeroing loop.
        /// </summary>
        void IVectorClearOperation<EFloat>.Invoke(IVector<EFloat> @base)
        {
            ((IVectorClearFirstNOperation<EFloat>)this).Invoke(@base, @base.Length);
        }

        void IVectorClearFirstNOperation<EFloat>.Invoke(IVector<EFloat> @base, long length)
        {
            // Indices from length onward keep their values, and a length of zero or less clears
            // nothing.
            for (long index = 0; index < length; ++index)
            {
                @base[index] = EFloat.Zero;
            }
        }

        EFloat IVectorScalarProductOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> operand)
        {
            // An empty vector skips the loop and returns zero plus zero.
            var sum = EFloat.Zero;
            var compensation = EFloat.Zero;

            for (long index = 0; index < @base.Length; ++index)
            {
                // Each product is rounded before MathUtil.KahanSum updates the running sum and
                // compensation pair.
                MathUtil.KahanSum(@base[index].Multiply(operand[index], context), context, ref sum, ref compensation);
            }

            return sum.Add(compensation, context);
        }

        EFloat IVectorSumElementsOperation<EFloat>.Invoke(IVector<EFloat> @base)
        {
            var sum = EFloat.Zero;
            var compensation = EFloat.Zero;

            for (long index = 0; index < @base.Length; ++index)
            {
                // For [1, 2, 3] the three terms pass through unchanged and the result is 6.
                MathUtil.KahanSum(@base[index], context, ref sum, ref compensation);
            }

            return sum.Add(compensation, context);
        }

        EFloat IVectorL1NormOperation<EFloat>.Invoke(IVector<EFloat> @base)
        {
            var sum = EFloat.Zero;
            var compensation = EFloat.Zero;

            for (long index = 0; index < @base.Length; ++index)
            {
                // Magnitudes are summed, so [-2, 3] yields 5.
                MathUtil.KahanSum(@base[index].Abs(context), context, ref sum, ref compensation);
            }

            // The leftover compensation is added once, and the result is rounded to context.
            return sum.Add(compensation, context);
        }
    }
}
