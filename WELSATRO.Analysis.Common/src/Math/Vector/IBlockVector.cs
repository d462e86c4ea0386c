using System.Collections.Generic;
using WELSATRO.Analysis.Common.Math.Operations.Marker;

namespace WELSATRO.Analysis.Common.Math.Vector
{
    /// <summary>
    /// Vector split into smaller blocks
    /// </summary>
    public interface IBlockVector<T> : IVector<T>, IBlockOperable
    {
        /// <summary>
        /// Lengths of each sub block vector
        /// </summary>
        IReadOnlyList<long> BlockLengths { get; }

        /// <summary>
        /// Adds the other vector to `this` and returns it.
        /// </summary>
        /// <param name="toAdd">vector to add</param>
        /// <param name="scaleFactor">scalar with which toAdd should be scaled first</param>
        new IBlockVector<T> Add(IBlockVector<T> toAdd, double scaleFactor = 1.0);

        /// <summary>
        /// Adds the other vector to `this` and stores the result in resultTarget
        /// </summary>
        /// <returns>result (resultTarget)</returns>
        IBlockVector<T> Add(IBlockVector<T> toAdd, IBlockVector<T> resultTarget, double scaleFactor = 1.0);

        /// <summary>
        /// Computes the scalar product between this vector and the other vector.
        /// </summary>
        T ScalarProduct(IBlockVector<T> otherVector);

        /// <summary>
        /// Scales the vector with the given scalar and stores the scaled vector into `this`
        /// </summary>
        /// <param name="scaleFactor"></param>
        /// <returns>result (`this`)</returns>
        new IBlockVector<T> Scale(double scaleFactor);

        /// <summary>
        /// Scales the vector with the given scalar and stores the scaled vector into resultTarget
        /// </summary>
        /// <returns>result (resultTarget)</returns>
        IBlockVector<T> Scale(double scaleFactor, IBlockVector<T> resultTarget);

        /// <summary>
        /// Redeclared with the block type so callers keep block access without a cast;
        /// AbstractBlockVector documents the copy as independent of the source.
        /// </summary>
        IBlockVector<T> Clone();

        #region CRAP

        /// <summary>
        /// Block index counts from zero in BlockLengths order.
        /// </summary>
        IVector<T> GetBlock(int blockIndex);

        #endregion
    }
}
