using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Vector {
	// a vector-view of a fixed subset of a vector
	// every modification of this vector is also applied to
	// the original vector
	// WARNING: assumes that startIndex, length and stride are constant
	// if not, use a FlexiblePartialVector
	internal class PartialVectorWrapper<T> : AbstractVector<T> {
		/// <summary>
		/// These fields are not readonly so that the flexible subclass can move the view.
		/// </summary>
		protected readonly IVector<T> originalVector;
		protected long startIndex;
		protected long length;
		protected long stride;

		public sealed override long Length => length;

		public PartialVectorWrapper(OperationContext operationContext, IVector<T> originalVector, long startIndex, long length, long stride)
			: base(operationContext) {
			this.originalVector = originalVector;
			this.startIndex = startIndex;
			this.length = length;
			this.stride = stride;
		}

		/// <summary>
		/// With startIndex 2 and stride 3, indices 0, 1 and 2 map to 2, 5 and 8.
		/// </summary>
		private long GetOriginalIndex(long index) => startIndex + stride * index;

		/// <summary>
		/// There is no check against length; only the original vector's indexer checks the range.
		/// </summary>
		public sealed override T this[long index] {
			get { return originalVector[GetOriginalIndex(index)]; }
			set { originalVector[GetOriginalIndex(index)] = value; }
		}

		/// <summary>
		/// A nested view is built directly on the original instead of as a view of a view. Start 1
		/// with stride 2 on (start 2, stride 3) gives start 5 with stride 6.
		/// </summary>
		public override IVector<T> GetPartial(long relativeStartIndex, long newLength, long relativeStride = 1) {
			var newStartIndex = GetOriginalIndex(relativeStartIndex);
			var newStride = stride * relativeStride;

			return originalVector.GetPartial(newStartIndex, newLength, newStride);
		}
	}
}
