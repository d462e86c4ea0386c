/*
 * Base class for vectors whose arithmetic is handed to the OperationContext stored at
 * construction. Subclasses supply only Length and the indexer; everything else routes through that
 * context or through view wrappers. In-place overloads pass this as both source and target and
 * return this. Overloads taking resultTarget write there and return it, so calls can be chained.
 * Views from GetPartial, GetFlexiblePartial and Split read and write this vector's elements, while
 * Clone by default builds an array-backed copy through Vectors.NewArray and Set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Operations.Marker;

namespace WELSATRO.Analysis.Common.Math.Vector {

	public abstract class AbstractVector<T> : IVector<T>, IOperable<T> {
		public abstract long Length { get; }

		public bool SplitSupported => true;

		public abstract T this[long index] { get; set; }

		/// <summary>
		/// Protected internal with a setter, so wrappers such as VectorSplitWrapper can read it and
		/// build themselves on the same context.
		/// </summary>
		protected internal OperationContext OperationContext { get; set; }

		protected AbstractVector(OperationContext operationContext) {
			OperationContext = operationContext;
		}

		public virtual IVector<T> GetPartial(long startIndex, long length, long stride = 1) =>
			new PartialVectorWrapper<T>(OperationContext, this, startIndex, length, stride);

		public virtual IFlexiblePartialVector<T> GetFlexiblePartial(long startIndex, long length, long stride = 1) =>
			new FlexiblePartialVectorWrapper<T>(OperationContext, this, startIndex, length, stride);

		/// <summary>
		/// Blocks are consecutive partial views starting at index 0, so a write to a block reaches
		/// this vector.
		/// </summary>
		public virtual IBlockVector<T> Split(long[] blockLengths) => new VectorSplitWrapper<T>(this, blockLengths);

		/// <summary>
		/// The requested lengths are first adapted by WeakSplitLengths together with Length, and
		/// the result goes through Split, so overrides of Split also govern this path.
		/// </summary>
		public virtual IBlockVector<T> WeakSplit(long[] blockLengths) {
			var newLengths = blockLengths.WeakSplitLengths(this.Length);
			return this.Split(newLengths);
		}

		public IVector<T> Add(IVector<T> toAdd, double scaleFactor = 1) {
			OperationContext.Add(this, toAdd, this, scaleFactor);
			return this;
		}

		public virtual IVector<T> Add(IVector<T> toAdd, IVector<T> resultTarget, double scaleFactor = 1) {
			OperationContext.Add(this, toAdd, resultTarget, scaleFactor);
			return resultTarget;
		}

		public IVector<T> Scale(double scaleFactor) {
			OperationContext.Scale(this, this, scaleFactor);
			return this;
		}

		public virtual IVector<T> Scale(double scaleFactor, IVector<T> resultTarget) {
			OperationContext.Scale(this, resultTarget, scaleFactor);
			return resultTarget;
		}

		public virtual IVector<T> Accumulate(IVector<T> resultTarget, double scaleFactor = 1) {
			OperationContext.Accumulate(this, resultTarget, scaleFactor);
			return resultTarget;
		}

		public virtual IVector<T> Clear() {
			OperationContext.Clear(this);
			return this;
		}

		public IVector<T> Clear(long length) {
			OperationContext.Clear(this, length);
			return this;
		}

		public IVector<T> ElementwiseMultiply(IVector<T> otherVector) {
			OperationContext.ElementwiseMultiply(this, otherVector, this);
			return this;
		}

		public IVector<T> ElementwiseMultiply(IVector<T> otherVector, IVector<T> resultTarget) {
			OperationContext.ElementwiseMultiply(this, otherVector, resultTarget);
			return resultTarget;
		}

		public IVector<T> AccumulateElementwiseMultiply(IVector<T> otherVector, IVector<T> resultTarget, double scaleFactor = 1) {
			OperationContext.AccumulateElementwiseMultiply(this, otherVector, resultTarget, scaleFactor);
			return resultTarget;
		}

		public T ScalarProduct(IVector<T> otherVector) => OperationContext.ScalarProduct(this, otherVector);

		public virtual IVector<T> Clone() {
			// The copy is array-backed whatever this vector's own type is, and Set fills it by
			// scaling this vector by 1 on this vector's context.
			var clone = Vectors.NewArray<T>(Length);

			clone.Set(this);

			return clone;
		}

		public T Sum() => OperationContext.Sum(this);

		public T L1Norm() => OperationContext.L1Norm(this);

		/// <summary>
		/// Reads one element at a time through the indexer, so a subclass with a slow lookup pays
		/// that cost per element unless it overrides this, as BlockVector does.
		/// </summary>
		public virtual IEnumerator<T> GetEnumerator() {
			for (long i = 0; i < Length; i++)
				yield return this[i];
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>
		/// Calls Sum first, so printing runs a full operation on the context as well as enumerating
		/// every element.
		/// </summary>
		public override string ToString() => $"Sum = {Sum()} [{string.Join("; ", this.Select(e => e.ToString()))}]";
	}
}
