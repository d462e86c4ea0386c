/*
 * Adds three reductions to the block operations inherited from ParallelBlockOperations<EFloat>:
 * scalar product, element sum and L1 norm over vectors made of blocks of EFloat. Each method casts
 * its input to IBlockVector<EFloat>, works out one EFloat per block, and hands the per-block
 * results to ParallelUtil.Sum together with the stored EContext, which combines them into the
 * final value. The scalar product first splits its second vector to the first vector's block
 * layout, so block i of both covers the same indices.
 */
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;
using System;
using System.Linq;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    internal class ParallelBlockOperationsOfHighPrecision : ParallelBlockOperations<EFloat>,
                                                            IVectorScalarProductOperation<EFloat>,
                                                            IVectorSumElementsOperation<EFloat>,
                                                            IVectorL1NormOperation<EFloat>
    {
        /// <summary>
        /// Given to every ParallelUtil.Sum call, so its precision and rounding apply when the
        /// per-block results are combined.
        /// </summary>
        private readonly EContext context;

        public ParallelBlockOperationsOfHighPrecision(EContext context)
        {
            this.context = context;
        }

        EFloat IVectorScalarProductOperation<EFloat>.Invoke(IVector<EFloat> @base,
                                                            IVector<EFloat> operand)
        {
            // The cast throws InvalidCastException if the vector is not a block vector; the other
            // vector may be any layout.
            var baseBlockVector = (IBlockVector<EFloat>) @base;
            // Splits operand at the same lengths as base. For example, base blocks of 3 and 5 cut
            // a length-8 operand into indices 0..2 and 3..7, so each block product pairs matching
            // elements.
            IBlockVector<EFloat> operandBlockVector =
                operand.Split(baseBlockVector.BlockLengths.ToArray());

            return ParallelUtil.Sum(0, baseBlockVector.BlockLengths.Count, context,
                                    i =>
                                    baseBlockVector.GetBlock(i).ScalarProduct(
                                        operandBlockVector.GetBlock(i)));
        }


        /// <summary>
        ///   Invokes sum of vector elements.
        /// </summary>
        /// <param name="base"> </param>
        /// <returns> </returns>
        EFloat IVectorSumElementsOperation<EFloat>.Invoke(IVector<EFloat> @base)
        {
            // Each block's Sum runs under the block's own rules; only the final combination uses
            // context.
            var baseBlockVector = (IBlockVector<EFloat>) @base;
            return ParallelUtil.Sum(0, baseBlockVector.BlockLengths.Count, context,
                                    i => baseBlockVector.GetBlock(i).Sum());
        }

        /// <summary>
        ///   Invokes adding up l1 norms of vector elements.
        /// </summary>
        /// <param name="base"> </param>
        /// <returns> </returns>
        EFloat IVectorL1NormOperation<EFloat>.Invoke(IVector<EFloat> @base)
        {
            var m1 = (IBlockVector<EFloat>) @base;
            return ParallelUtil.Sum(0, m1.BlockLengths.Count, context,
                                    i => m1.GetBlock(i).L1Norm());
        }
    }
}
