/*
 * Base for block vectors. Subclasses supply the block lengths, block access and cloning. The
 * arithmetic methods pass this vector, the operand and the target to the inherited
 * OperationContext. In-place overloads use this vector as the target and return it; the others
 * write into resultTarget and return that.
 */
using System;
using System.Linq;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Vector
{
    /// <summary>
    /// Base class for <see cref="IBlockVector{T}"/>
    /// </summary>
    internal abstract class AbstractBlockVector<T> : AbstractVector<T>, IBlockVector<T>
    {
        public abstract System.Collections.Generic.IReadOnlyList<long> BlockLengths { get; }

        protected AbstractBlockVector(OperationContext operationContext) : base(operationContext)
        {
        }

        /// <summary>
        /// Returns the vector block at the given index
        /// </summary>
        public IVector<T> GetBlock(int blockIndex)
        {
            // The int index widens to the long that DoGetBlock takes.
            return DoGetBlock(blockIndex);
        }

        protected abstract IVector<T> DoGetBlock(long blockIndex);

        /// <summary>
        /// Returns a clone of this vector
        /// Making changes to the clone does not affect the source vector, and vice versa
        /// </summary>
        public new abstract IBlockVector<T> Clone();

        #region Split

        /// <summary>
        /// Returns this vector unchanged when the requested lengths match its blocks, where only
        /// the last requested block may be shorter. For blocks {2, 5}, a request of {2, 3} returns
        /// this, while {3, 3} falls back to the base split.
        /// </summary>
        public override IBlockVector<T> WeakSplit(long[] blockLengths)
        {
            // We need `this` to be a block vector with the same block lengths
            if( !LengthMatchUtil.IsTargetBlockMatch(blockLengths, BlockLengths) )
            {
                return base.WeakSplit(blockLengths);
            }

            return this;
        }

        #endregion

        #region IBlockVector implementation

        public IBlockVector<T> Add(IBlockVector<T> toAdd, double scaleFactor = 1.0)
        {
            OperationContext.Add(this, toAdd, this, scaleFactor);

            return this;
        }

        public IBlockVector<T> Add(IBlockVector<T> toAdd, IBlockVector<T> resultTarget, double scaleFactor = 1.0)
        {
            OperationContext.Add(this, toAdd, resultTarget, scaleFactor);

            return resultTarget;
        }

        public IBlockVector<T> Scale(double scaleFactor)
        {
            OperationContext.Scale(this, this, scaleFactor);

            return this;
        }

        public IBlockVector<T> Scale(double scaleFactor, IBlockVector<T> resultTarget)
        {
            OperationContext.Scale(this, resultTarget, scaleFactor);

            return resultTarget;
        }

        public T ScalarProduct(IBlockVector<T> otherVector)
        {
            return OperationContext.ScalarProduct(this, otherVector);
        }

        /// <summary>
        /// Explicit implementation so that IVector.Clone also returns the block clone.
        /// </summary>
        IVector<T> IVector<T>.Clone()
        {
            return Clone();
        }

        #endregion

        public override string ToString()
        {
            // Prints the sum, then each block's entries joined by "; ", with blocks separated by "
            // | ".
            return string.Concat("Sum = ", Sum(), " [", string.Join(" | ", Enumerable.Range(0, BlockLengths.Count).Select(i => DoGetBlock(i)).Select(v => string.Join("; ", v.Select(e => e.ToString())))), "]");
        }
    }
}
