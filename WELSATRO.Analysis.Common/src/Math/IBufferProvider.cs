using System;

namespace WELSATRO.Analysis.Common.Math {
    using WELSATRO.Analysis.Common.Math.Matrix;
    using WELSATRO.Analysis.Common.Math.Vector;

    /// <summary>
    /// A pool of vectors and matrices. Anything taken from it should go back through UngetObject.
    /// Disposing the provider ends the pool.
    /// </summary>
    public interface IBufferProvider: IDisposable {

        /// <summary>
        /// Gets the specified vector from the pool
        /// </summary>
        IVector<T> GetVector<T>(long length);

        /// <summary>
        /// Gets a vector compatible with the other one
        /// </summary>
        IVector<T> GetCompatibleVector<T>(IVector<T> vector);

        /// <summary>
        /// Gets a block vector compatible with the other one
        /// </summary>
        IBlockVector<T> GetCompatibleVector<T>(IBlockVector<T> blockVector);

        /// <summary>
        /// Gets a vector compatible with the left operand of the specified matrix
        /// </summary>
        IVector<T> GetLeftCompatibleVector<T>(IMatrix<T> matrix);

        /// <summary>
        /// Gets a block vector compatible with the left operand of the specified matrix 
        /// </summary>
        IBlockVector<T> GetLeftCompatibleVector<T>(IBlockMatrix<T> blockMatrix);

        /// <summary>
        /// Gets a sparse matrix with the specified dimensions
        /// </summary>
        ISparseMatrix<T> GetSparseMatrix<T>(long rows, long columns);

        /// <summary>
        /// Recycles / invalidates the specified object
        /// </summary>
        void UngetObject(object obj);
    }

}
