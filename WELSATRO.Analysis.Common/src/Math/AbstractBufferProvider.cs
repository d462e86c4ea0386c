/*
 * Holds the logic shared by buffer providers. Subclasses only allocate plain vectors and sparse
 * matrices, and the compatible-vector methods build on GetVector to make a buffer shaped like an
 * existing vector or like a matrix's rows. Block inputs get a buffer split with the same block
 * lengths; anything else gets a flat vector of matching length. UngetObject and Dispose do nothing
 * here.
 */
using System.Linq;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math
{
    /// <summary>
    /// Base for implementations of <see cref="IBufferProvider"/> 
    /// </summary>
    internal abstract class AbstractBufferProvider : IBufferProvider
    {
        public abstract IVector<T> GetVector<T>(long length);

        public abstract ISparseMatrix<T> GetSparseMatrix<T>(long rows, long columns);

        public IVector<T> GetCompatibleVector<T>(IVector<T> vector)
        {
            // A non-block vector gets a flat buffer of equal length, and a block vector goes to
            // the overload below so its block layout is copied.
            IBlockVector<T> blockVec = vector as IBlockVector<T>;

            if( blockVec == null )
            {
                return GetVector<T>(vector.Length);
            }

            IVector<T> ret = GetCompatibleVector(blockVec);

            return ret;
        }

        public IBlockVector<T> GetCompatibleVector<T>(IBlockVector<T> blockVector)
        {
            // Allocates one vector of the total length and splits it by the source's block
            // lengths, so blocks {3, 5} give an 8-long buffer viewed as two blocks.
            return GetVector<T>(blockVector.Length).Split(blockVector.BlockLengths.ToArray());
        }

        public IVector<T> GetLeftCompatibleVector<T>(IMatrix<T> matrix)
        {
            IBlockMatrix<T> blockMatrix = matrix as IBlockMatrix<T>;

            if( blockMatrix == null)
            {
                return GetVector<T>(matrix.Rows);
            }

            IVector<T> ret = GetLeftCompatibleVector(blockMatrix);

            return ret;
        }

        public IBlockVector<T> GetLeftCompatibleVector<T>(IBlockMatrix<T> blockMatrix)
        {
            // Uses the row block lengths, giving a vector with the same layout as the matrix's
            // rows.
            return GetVector<T>(blockMatrix.Rows).Split(blockMatrix.RowBlockLengths.ToArray());
        }

        public virtual void UngetObject(object obj)
        {
        }

        public virtual void Dispose()
        {
        }
    }
}
