/*
 * Sequential dense double vector operation set in which the full clear is the clear-first-N
 * operation applied to the whole length, so both clears share one implementation.
 */
using System;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Math.Operations.Marker;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    unsafe partial class NativeSequentialDenseVectorOperationsOfDouble :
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
        /// The explicit interface cast reaches the clear-first-N implementation. Passing Length
        /// makes it clear every element.
        /// </summary>
        void IVectorClearOperation<double>.Invoke(IVector<double> @base)
        {
            ((IVectorClearFirstNOperation<double>)this).Invoke(@base, @base.Length);
        }
    }
}
