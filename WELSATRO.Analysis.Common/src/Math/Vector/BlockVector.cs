/*
 * Joins separately stored vectors into one logical vector whose elements are the blocks laid end
 * to end. The constructor records each block's length and a prefix-sum table. The indexer maps a
 * global index to a block and an offset through a binary search over that table. Partial views are
 * refused, and Split succeeds only when asked for the existing block layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Operations.Marker;

namespace WELSATRO.Analysis.Common.Math.Vector {

	internal class BlockVector<T> : AbstractBlockVector<T>, IBlockPreferredOperable {
		private readonly IVector<T>[] blocks;
		private readonly long totalLength;
		private readonly long[] blockLengths;
		private readonly long[] blockAfterLastIndices;

		public BlockVector(OperationContext operationContext, IVector<T>[] vectors)
			: base(operationContext) {
				// The array is stored, not copied, so the caller's block vectors are the actual
				// storage.
				blocks = vectors;

			// sum up block lengths
			blockLengths = new long[blocks.Length];
			// BlockLengths exposes blockLengths, which was just allocated with one entry per
			// block, so the loop covers every block.
			for (var i = 0; i < BlockLengths.Count; i++) {
				blockLengths[i] = blocks[i].Length;
			}

			// calculate prefix sums
			blockAfterLastIndices = blockLengths.PrefixSum();
			// The last prefix-sum entry is taken as the total length, e.g. block lengths 3, 2 and
			// 4 give 9. An empty block array makes this index -1 and throws.
			totalLength = blockAfterLastIndices[BlockLengths.Count - 1];
		}

		public sealed override long Length => totalLength;

		public override T this[long index] {
			get {
				long relIdx;
				var block = FindBlock(index, out relIdx);
				return block[relIdx];
			}
			set {
				long relIdx;
				var block = FindBlock(index, out relIdx);
				block[relIdx] = value;
			}
		}

		/// <summary>
		/// The search result picks the block, and relativeIndex comes back as the offset inside
		/// that block, which the indexer then uses on the block itself.
		/// </summary>
		private IVector<T> FindBlock(long index, out long relativeIndex) {
			var blockIdx = MathUtil.BlockIndexBinarySearch(index, blockAfterLastIndices, out relativeIndex);
			return blocks[blockIdx];
		}

		public override IVector<T> GetPartial(long startIndex, long length, long stride = 1) {
			throw new PartialNotSupportedException();
		}

		public override IFlexiblePartialVector<T> GetFlexiblePartial(long startIndex, long length, long stride = 1) {
			throw new PartialNotSupportedException();
		}

		/// <summary>
		/// Returns this only for the identical layout; any other lengths throw instead of building
		/// a wrapper.
		/// </summary>
		public override IBlockVector<T> Split(long[] lengths) {
			if (BlockLengths.SequenceEqual(lengths))
				return this;
			throw new SplitNotSupportedException();
		}

		public sealed override IReadOnlyList<long> BlockLengths => blockLengths;

		protected sealed override IVector<T> DoGetBlock(long blockIndex) => blocks[blockIndex];

		/// <summary>
		/// Each block is cloned separately, so the copy keeps the same block layout and count.
		/// </summary>
		public override IBlockVector<T> Clone() {
			var newVectors = blocks.Select(i => i.Clone()).ToArray();
			return new BlockVector<T>(OperationContext, newVectors);
		}

		/// <summary>
		/// Walks each block in order with the block's own enumerator, avoiding a binary search per
		/// element through the indexer.
		/// </summary>
		public sealed override IEnumerator<T> GetEnumerator() {
			for (var i = 0; i < BlockLengths.Count; i++) {
				foreach (var elem in blocks[i])
					yield return elem;
			}
		}
	}
}
