/*
 * Sets up dense double vector operations with a blocking factor fixed at construction. Clearing
 * the whole vector goes through the clear-first-N operation with the vector's full length, so both
 * clears share one code path.
 */
using System;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Math.Operations.Marker;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    unsafe partial class NativeParallelDenseVectorOperationsOfDouble :
        IVectorAddOperation<double>,
        IVectorScaleOperation<double>,
        IVectorAccumulateOperation<double>,
        IVectorElementwiseMultiplyOperation<double>,
        IVectorAccumulateElementwiseMultiplyOperation<double>,
        IVectorClearOperation<double>,
        IVectorClearFirstNOperation<double>,
        IVectorScalarProductOperation<double>,
        IVectorSumElementsOperation<double>,
        IVectorL1NormOperation<double>
    {
        /// <summary>
        /// Set once by the constructor and read-only afterwards.
        /// </summary>
        private readonly long blockingFactor;

        public NativeParallelDenseVectorOperationsOfDouble(long blockingFactor)
        {
            this.blockingFactor = blockingFactor;
        }

        /// <summary>
        /// The cast is needed because both operations are explicit interface implementations and
        /// can't be called by name. N is the full Length, so the clear covers every element.
        /// </summary>
        void IVectorClearOperation<double>.Invoke(IVector<double> @base)
        {
            ((IVectorClearFirstNOperation<double>)this).Invoke(@base, @base.Length);
        }
    }
}
