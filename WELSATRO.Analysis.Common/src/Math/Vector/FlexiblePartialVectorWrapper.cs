/*
 * A partial view whose start, length and stride can be moved after creation through SetPartial, so
 * one wrapper object can slide over different windows of the same original vector. It exposes
 * those values to callers and refuses to create views of itself.
 */
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Vector {
	internal class FlexiblePartialVectorWrapper<T> : PartialVectorWrapper<T>, IFlexiblePartialVector<T> {
		public IVector<T> OriginalVector => originalVector;

		public long StartIndex => startIndex;

		public long Stride => stride;

		public FlexiblePartialVectorWrapper(OperationContext operationContext, IVector<T> originalVector, long startIndex, long length, long stride)
			: base(operationContext, originalVector, startIndex, length, stride) { }

		/// <summary>
		/// No bounds checks are made; afterwards the indexer maps index i to newStartIndex +
		/// newStride * i in the original vector.
		/// </summary>
		public void SetPartial(long newStartIndex, long newLength, long newStride) {
			startIndex = newStartIndex;
			length = newLength;
			stride = newStride;
		}

		/// <summary>
		/// A nested view would be fixed to the current window's values, as PartialVectorWrapper
		/// computes it, so both kinds of nested view throw instead.
		/// </summary>
		public sealed override IVector<T> GetPartial(long relativeStartIndex, long newLength, long relativeStride = 1) {
			throw new PartialNotSupportedException();
		}

		public sealed override IFlexiblePartialVector<T> GetFlexiblePartial(long relativeStartIndex, long newLength, long relativeStride = 1) {
			throw new PartialNotSupportedException();
		}
	}
}
