/*
 * Adds to the flexible partial view the base pointer and stride of the native vector it wraps,
 * captured once at construction. SetPartial later changes only startIndex, length and stride, so
 * ptr and baseStride keep describing the original vector, not the current window.
 */
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Vector {
	internal partial class FlexibleNativePartialVectorWrapperOfDouble : FlexiblePartialVectorWrapper<double>, INativeVector<double> {
		private readonly long ptr;
		private readonly long baseStride;

		public FlexibleNativePartialVectorWrapperOfDouble(OperationContext operationContext, INativeVector<double> originalVector, long startIndex, long length, long stride) 
			: base(operationContext, originalVector, startIndex, length, stride) {
				long originalLength;
				ptr = originalVector.GetPointer(out originalLength, out baseStride);
		}
	}
}
