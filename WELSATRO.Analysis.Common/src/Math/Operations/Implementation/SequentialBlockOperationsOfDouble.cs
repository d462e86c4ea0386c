/*
 * Adds double-only reductions to the sequential block operations: a scalar product, a sum of
 * elements and an L1 norm. Each reduction computes one partial result per block through that
 * block's own operation. The partials are combined with MathUtil.KahanSum, which updates a running
 * result and a compensation term by reference. The returned value is their sum, and an empty block
 * list yields 0.
 */
using System.Linq;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation {

    internal class SequentialBlockOperationsOfDouble : SequentialBlockOperations<double>,
                                                        IVectorScalarProductOperation<double>,
                                                        IVectorSumElementsOperation<double>,
                                                        IVectorL1NormOperation<double> {

        double IVectorScalarProductOperation<double>.Invoke(IVector<double> @base, IVector<double> operand) {
            var blockBase = (IBlockVector<double>)@base;
            // Operand is split with the base's block lengths so that block i of both vectors
            // covers the same index range.
            IBlockVector<double> blockOperand = operand.Split(blockBase.BlockLengths.ToArray());
            double result = 0.0, compensation = 0.0;
            for (int i = 0; i < blockBase.BlockLengths.Count; i++) {
                MathUtil.KahanSum(blockBase.GetBlock(i).ScalarProduct(blockOperand.GetBlock(i)),
                                   ref result, ref compensation);
            }
            // The leftover compensation term is folded into the result rather than dropped.
            return result + compensation;
        }

        double IVectorSumElementsOperation<double>.Invoke(IVector<double> @base) {
            var blockBase = (IBlockVector<double>)@base;
            double result = 0.0, compensation = 0.0;
            for (int i = 0; i < blockBase.BlockLengths.Count; i++) {
                MathUtil.KahanSum(blockBase.GetBlock(i).Sum(), ref result, ref compensation);
            }
            return result + compensation;
        }

        /// <summary>
        /// The L1 norm of the whole vector is the sum of the per-block L1 norms, combined with the
        /// same compensated summation.
        /// </summary>
        double IVectorL1NormOperation<double>.Invoke(IVector<double> @base) {
            var blockBase = (IBlockVector<double>)@base;
            double result = 0.0, compensation = 0.0;
            for (int i = 0; i < blockBase.BlockLengths.Count; i++) {
                MathUtil.KahanSum(blockBase.GetBlock(i).L1Norm(), ref result, ref compensation);
            }
            return result + compensation;
        }
    }
}
