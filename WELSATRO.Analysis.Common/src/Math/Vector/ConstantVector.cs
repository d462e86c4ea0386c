/*
 * Presents one stored value at every index without storing an array, and writes throw
 * NotSupportedException. A partial view is just another constant vector of the requested length,
 * since start and stride cannot change the value.
 */
using System;
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Vector {
	/// <summary>
	/// A vector that repeats the same value <code>length</code> times
	/// </summary>
	internal sealed class ConstantVector<T> : AbstractVector<T> {
		private readonly long length;
		private readonly T value;

		public ConstantVector(OperationContext operationContext, long length, T value) : base(operationContext) {
			this.length = length;
			this.value = value;
		}

		public override long Length => length;

		public override T this[long index] {
			// The index is not checked, so any index, in range or not, returns the value.
			get { return value; }
			set { throw new NotSupportedException(); }
		}

		public override IVector<T> GetPartial(long startIndex, long partialLength, long stride = 1) =>
			new ConstantVector<T>(OperationContext, partialLength, value);
	}
}
