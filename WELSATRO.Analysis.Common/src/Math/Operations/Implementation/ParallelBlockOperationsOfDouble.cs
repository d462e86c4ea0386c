using WELSATRO.Analysis.Common.Math.Vector;
using System;
using System.Linq;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    /// <summary>
    /// Adds scalar product, element sum and L1 norm for double block vectors by reducing per-block
    /// results.
    /// </summary>
    internal class ParallelBlockOperationsOfDouble : ParallelBlockOperations<double>,
                                                     IVectorScalarProductOperation<double>,
                                                     IVectorSumElementsOperation<double>,
                                                     IVectorL1NormOperation<double>
    {
        /// <summary>
        ///   Invokes scalar product of the specified vectors.
        /// </summary>
        /// <param name="base"> </param>
        /// <param name="operand"> </param>
        /// <returns> </returns>
        double IVectorScalarProductOperation<double>.Invoke(IVector<double> @base,
                                                            IVector<double> operand)
        {
            // The operand is split at the base's block boundaries so that block products pair
            // matching elements.
            var baseBlockVector = (IBlockVector<double>) @base;
            IBlockVector<double> operandBlockVector =
                operand.Split(baseBlockVector.BlockLengths.ToArray());

            // Each block computes its own product, and ParallelUtil.Sum combines the partial
            // results.
            return ParallelUtil.Sum(0, baseBlockVector.BlockLengths.Count,
                                    i =>
                                    baseBlockVector.GetBlock(i).ScalarProduct(
                                        operandBlockVector.GetBlock(i)));
        }

        /// <summary>
        ///   Invokes sum of vector elements.
        /// </summary>
        /// <param name="base"> </param>
        /// <returns> </returns>
        double IVectorSumElementsOperation<double>.Invoke(IVector<double> @base)
        {
            // The total is the sum of the per-block sums.
            var baseBlockVector = (IBlockVector<double>) @base;

            return ParallelUtil.Sum(0, baseBlockVector.BlockLengths.Count,
                                    i => baseBlockVector.GetBlock(i).Sum());
        }

        /// <summary>
        ///   Invokes adding up l1 norms of vector elements.
        /// </summary>
        /// <param name="base"> </param>
        /// <returns> </returns>
        double IVectorL1NormOperation<double>.Invoke(IVector<double> @base)
        {
            var m1 = (IBlockVector<double>) @base;

            // The L1 norm of the whole vector is the sum of the block L1 norms, since blocks do
            // not overlap.
            return ParallelUtil.Sum(0, m1.BlockLengths.Count, i => m1.GetBlock(i).L1Norm());
        }
    }
}
