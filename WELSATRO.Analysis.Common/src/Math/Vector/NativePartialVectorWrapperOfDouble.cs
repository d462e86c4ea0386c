/*
 * Adds to a fixed partial view the base pointer and stride of the underlying native vector, read
 * once through GetPointer at construction; the original length that call also returns is
 * discarded.
 */
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Vector {
	internal partial class NativePartialVectorWrapperOfDouble : PartialVectorWrapper<double>, INativeVector<double> {
		private readonly long ptr;
		private readonly long baseStride;

		public NativePartialVectorWrapperOfDouble(OperationContext operationContext, INativeVector<double> originalVector, long startIndex, long length, long stride)
			: base(operationContext, originalVector, startIndex, length, stride) {
				long originalLength;
				ptr = originalVector.GetPointer(out originalLength, out baseStride);
		} 
	}
}
