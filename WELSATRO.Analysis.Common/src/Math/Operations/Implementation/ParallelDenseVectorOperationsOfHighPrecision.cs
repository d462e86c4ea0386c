/*
 * Runs element-wise EFloat vector arithmetic and reductions in parallel on plain indexed vectors,
 * rounding every EFloat operation with one shared EContext. ParallelUtil.BlockFor cuts the index
 * range into half-open [start, end) pieces using blockingFactor, and each piece is processed by
 * its own loop. Every index is written by exactly one piece, so the loops do not share state. The
 * reductions go through ParallelUtil.BlockSum: each piece keeps a Kahan-compensated running sum,
 * and BlockSum combines the piece results under the same context. Methods that take a scale factor
 * turn it into an EFloat and pick a loop without the extra multiply when it equals one.
 */
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;
using System;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    internal class ParallelDenseVectorOperationsOfHighPrecision :
        IVectorAddOperation<EFloat>,
        IVectorScaleOperation<EFloat>,
        IVectorAccumulateOperation<EFloat>,
        IVectorElementwiseMultiplyOperation<EFloat>,
        IVectorAccumulateElementwiseMultiplyOperation<EFloat>,
        IVectorClearOperation<EFloat>,
        IVectorClearFirstNOperation<EFloat>,
        IVectorScalarProductOperation<EFloat>,
        IVectorSumElementsOperation<EFloat>,
        IVectorL1NormOperation<EFloat>
    {
        /// <summary>
        /// Passed as the chunking parameter to every BlockFor and BlockSum call; it controls how
        /// the range is divided among the parallel pieces.
        /// </summary>
        private readonly long blockingFactor;
        /// <summary>
        /// Sets the precision and rounding of every Add, Multiply, Abs and compensated sum below.
        /// </summary>
        private readonly EContext context;

        public ParallelDenseVectorOperationsOfHighPrecision(long blockingFactor, EContext context)
        {
            this.blockingFactor = blockingFactor;
            this.context = context;
        }

        /// <summary>
        /// Computes target = base + scaleFactor * operand. The loop bounds come from base.Length,
        /// so operand and target must have at least that many elements.
        /// </summary>
        void IVectorAddOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> operand,
                                                IVector<EFloat> target, double scaleFactor)
        {
            // EFloat.FromDouble converts the binary double exactly, so 1.0 compares equal to One
            // and selects the branch that skips the multiply.
            EFloat scale = EFloat.FromDouble(scaleFactor);
            if (scale.CompareTo(EFloat.One) == 0)
            {
                ParallelUtil.BlockFor(0, @base.Length, blockingFactor, (start, end) =>
                {
                    for (long j = start; j < end; j++)
                    {
                        target[j] = @base[j].Add(operand[j], context);
                    }
                });
            }
            else
            {
                ParallelUtil.BlockFor(0, @base.Length, blockingFactor, (start, end) =>
                {
                    for (long j = start; j < end; j++)
                    {
                        // Rounds twice: once for the product and once for the sum. For example, a
                        // scale of 0.5 with base 2 and operand 4 gives 2 + 2 = 4.
                        target[j] = @base[j].Add(operand[j].Multiply(scale, context), context);
                    }
                });
            }
        }

        void IVectorScaleOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> target,
                                                  double scaleFactor)
        {
            // With a scale of one, values are copied as they are, with no rounding under context.
            // The target then keeps base's full precision, even if the context is narrower.
            EFloat scale = EFloat.FromDouble(scaleFactor);
            if (scale.CompareTo(EFloat.One) == 0)
            {
                ParallelUtil.BlockFor(0, @base.Length, blockingFactor, (start, end) =>
                {
                    for (long j = start; j < end; j++)
                    {
                        // A plain assignment; EFloat values are immutable, so sharing them between
                        // the vectors is harmless.
                        target[j] = @base[j];
                    }
                });
            }
            else
            {
                ParallelUtil.BlockFor(0, @base.Length, blockingFactor, (start, end) =>
                {
                    for (long j = start; j < end; j++)
                    {
                        target[j] = @base[j].Multiply(scale, context);
                    }
                });
            }
        }

        /// <summary>
        /// Adds scaleFactor * base into target in place. Each target element is read and rewritten
        /// by the same piece only.
        /// </summary>
        void IVectorAccumulateOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> target,
                                                       double scaleFactor)
        {
            EFloat scale = EFloat.FromDouble(scaleFactor);
            if (scale.CompareTo(EFloat.One) == 0)
            {
                ParallelUtil.BlockFor(0, @base.Length, blockingFactor, (start, end) =>
                {
                    for (long j = start; j < end; j++)
                    {
                        target[j] = target[j].Add(@base[j], context);
                    }
                });
            }
            else
            {
                ParallelUtil.BlockFor(0, @base.Length, blockingFactor, (start, end) =>
                {
                    for (long j = start; j < end; j++)
                    {
                        // Rounds twice: the scaled term, then the sum with the existing target
                        // element.
                        target[j] = target[j].Add(@base[j].Multiply(scale, context), context);
                    }
                });
            }
        }

        /// <summary>
        /// Has no scale factor, so a single loop is enough; each product is rounded under context.
        /// </summary>
        void IVectorElementwiseMultiplyOperation<EFloat>.Invoke(IVector<EFloat> @base,
                                                                IVector<EFloat> operand,
                                                                IVector<EFloat> target)
        {
            ParallelUtil.BlockFor(0, @base.Length, blockingFactor, (start, end) =>
            {
                for (long j = start; j < end; j++)
                {
                    target[j] = @base[j].Multiply(operand[j], context);
                }
            });
        }

        /// <summary>
        /// Computes target += scaleFactor * (base ⊙ operand), where ⊙ is the element-wise product.
        /// </summary>
        void IVectorAccumulateElementwiseMultiplyOperation<EFloat>.Invoke(IVector<EFloat> @base,
                                                                          IVector<EFloat> operand,
                                                                          IVector<EFloat> target,
                                                                          double scaleFactor)
        {
            EFloat scale = EFloat.FromDouble(scaleFactor);
            if (scale.CompareTo(EFloat.One) == 0)
            {
                ParallelUtil.BlockFor(0, @base.Length, blockingFactor, (start, end) =>
                {
                    for (long j = start; j < end; j++)
                    {
                        target[j] = target[j].Add(@base[j].Multiply(operand[j], context),
                                                  context);
                    }
                });
            }
            else
            {
                ParallelUtil.BlockFor(0, @base.Length, blockingFactor, (start, end) =>
                {
                    for (long j = start; j < end; j++)
                    {
                        // Rounds three times: the element product, its scaling and the final add.
                        // For example, base 3, operand 2 and scale 0.5 add 3 to target.
                        target[j] = target[j].Add(@base[j].Multiply(operand[j], context)
                                                            .Multiply(scale, context), context);
                    }
                });
            }
        }

        /// <summary>
        /// Clearing everything is clearing the first Length elements, so both operations share one
        /// loop.
        /// </summary>
        void IVectorClearOperation<EFloat>.Invoke(IVector<EFloat> @base)
        {
            ((IVectorClearFirstNOperation<EFloat>) this).Invoke(@base, @base.Length);
        }

        /// <summary>
        /// Writes Zero into indices [0, length). The length must not exceed the vector's length,
        /// since the loop indexes base directly.
        /// </summary>
        void IVectorClearFirstNOperation<EFloat>.Invoke(IVector<EFloat> @base, long length)
        {
            ParallelUtil.BlockFor(0, length, blockingFactor, (start, end) =>
            {
                for (long j = start; j < end; j++)
                {
                    @base[j] = EFloat.Zero;
                }
            });
        }


        /// <summary>
        ///   Invokes scalar product of the specified vectors.
        /// </summary>
        /// <param name="base"> </param>
        /// <param name="operand"> </param>
        /// <returns> </returns>
        EFloat IVectorScalarProductOperation<EFloat>.Invoke(IVector<EFloat> @base,
                                                            IVector<EFloat> operand)
        {
            // Each piece adds its products into a local result and compensation pair that
            // MathUtil.KahanSum updates by reference. BlockSum then combines the piece values
            // under context.
            return ParallelUtil.BlockSum(0, @base.Length, blockingFactor, context,
                                         (start, end) =>
                                             {
                                                 var result = EFloat.Zero;
                                                 var compensation = EFloat.Zero;

                                                 for (long i = start; i < end; i++)
                                                 {
                                                     MathUtil.KahanSum(@base[i]*operand[i], context,
                                                                       ref result,
                                                                       ref compensation);
                                                 }
                                                 // Folds the leftover compensation back into the
                                                 // piece's total, so the returned value includes the
                                                 // correction the running sum carried.
                                                 return result.Add(compensation, context);
                                             });
        }

        /// <summary>
        ///   Invokes sum of vector elements.
        /// </summary>
        /// <param name="base"> </param>
        /// <returns> </returns>
        EFloat IVectorSumElementsOperation<EFloat>.Invoke(IVector<EFloat> @base)
        {
            // Same compensated per-piece scheme as the scalar product, but summing the elements
            // themselves.
            return ParallelUtil.BlockSum(0, @base.Length, blockingFactor, context,
                                         (start, end) =>
                                             {
                                                 var result = EFloat.Zero;
                                                 var compensation = EFloat.Zero;

                                                 for (long i = start; i < end; i++)
                                                 {
                                                     MathUtil.KahanSum(@base[i], context,
                                                                       ref result,
                                                                       ref compensation);
                                                 }
                                                 return result.Add(compensation, context);
                                             });
        }

        /// <summary>
        ///   Invokes adding up l1 norms of vector elements.
        /// </summary>
        /// <param name="base"> </param>
        /// <returns> </returns>
        EFloat IVectorL1NormOperation<EFloat>.Invoke(IVector<EFloat> @base)
        {
            // Sums absolute values, each taken under context, with the same compensated per-piece
            // scheme.
            return ParallelUtil.BlockSum(0, @base.Length, blockingFactor, context,
                                         (start, end) =>
                                             {
                                                 // The explicit conversion from the integer 0 gives
                                                 // the same starting value as EFloat.Zero in the
                                                 // other reductions.
                                                 var result = (EFloat) 0;
                                                 var compensation = (EFloat) 0;

                                                 for (long i = start; i < end; i++)
                                                 {
                                                     MathUtil.KahanSum(@base[i].Abs(context),
                                                                       context, ref result,
                                                                       ref compensation);
                                                 }
                                                 return result.Add(compensation, context);
                                             });
        }
    }
}
