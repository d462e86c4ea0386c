using System.Collections.Generic;

namespace WELSATRO.Analysis.Common.Math.Vector {

    public interface IBlockVector<T>: IVector<T> {

        /// <summary>
        /// The lenghts of the blocks. The Lenght property should re reference the sum of these.
        /// </summary>
        IReadOnlyList<long> BlockLengths { get; }

        /// <summary>
        /// The block index counts blocks, not elements.
        /// </summary>
        IVector<T> GetBlock(int blockIndex);

        IBlockVector<T> Add(IBlockVector<T> toAdd, double scaleFactor = 1.0);

        IBlockVector<T> Add(IBlockVector<T> toAdd, IBlockVector<T> resultTarget, double scaleFactor = 1.0);

        new IBlockVector<T> Scale(double scaleFactor);

        IBlockVector<T> Scale(double scaleFactor, IBlockVector<T> resultTarget);

        T ScalarProduct(IBlockVector<T> otherVector);

        /// <summary>
        /// Hides IVector.Clone so that the clone keeps its block structure.
        /// </summary>
        new IBlockVector<T> Clone();

    }
}
