/*
 * Presents an ordinary vector as a block vector without copying. Each block is a partial view of
 * the original over consecutive ranges, and element access, views and Length go straight to the
 * original. Split with the same layout returns this, and any other layout is handed to the
 * original's Split.
 */
using System;
using System.Linq;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using System.Collections.Generic;

namespace WELSATRO.Analysis.Common.Math.Vector {
	internal sealed class VectorSplitWrapper<T> : AbstractBlockVector<T>, IOperableSplitWrapper {
		private readonly AbstractVector<T> originalVector;
		private IVector<T>[] blocks;
		private long[] lengths;

		internal AbstractVector<T> OriginalVector  => originalVector;

		/// <summary>
		/// Lengths are not checked against the original's Length; e.g. lengths 2 and 3 create views
		/// at offsets 0 and 2.
		/// </summary>
		public VectorSplitWrapper(AbstractVector<T> original, long[] blockLengths) : base(original.OperationContext) {
			lengths = blockLengths;
			this.originalVector = original;

			blocks = new IVector<T>[blockLengths.Length];
			long lastIndex = 0;

			for (long i = 0; i < blockLengths.Length; i++) {
				blocks[i] = OriginalVector.GetPartial(lastIndex, blockLengths[i]);
				lastIndex += blockLengths[i];
			}
		}

		/// <summary>
		/// Length comes from the original, not from the sum of the block lengths.
		/// </summary>
		public override long Length => OriginalVector.Length;

		public override T this[long index] {
			get { return OriginalVector[index]; }
			set { OriginalVector[index] = value; }
		}

		public override IVector<T> GetPartial(long startIndex, long length, long stride = 1) =>
			OriginalVector.GetPartial(startIndex, length, stride);

		public override IFlexiblePartialVector<T> GetFlexiblePartial(long startIndex, long length, long stride = 1) =>
			OriginalVector.GetFlexiblePartial(startIndex, length, stride);

		public override IBlockVector<T> Split(long[] blockLengths) {
			if (lengths.SequenceEqual(blockLengths))
				return this;
			else
				return OriginalVector.Split(blockLengths);
		}

		public override IReadOnlyList<long> BlockLengths => lengths;

		protected override IVector<T> DoGetBlock(long blockIndex) => blocks[blockIndex];

		/// <summary>
		/// The original is cloned, the block lengths are read back from the existing blocks, and
		/// the split is rebuilt over the copy. The cast throws if the clone is not an
		/// AbstractVector.
		/// </summary>
		public override IBlockVector<T> Clone() {
			var newOriginalVector = (AbstractVector<T>) OriginalVector.Clone();
			var newBlocks = blocks.Select(i => i.Length).ToArray();
			return new VectorSplitWrapper<T>(newOriginalVector, newBlocks);
		}
	}
}
