/*
 * Represents a matrix built from a sparse matrix and a Kronecker matrix, where each sparse entry
 * stands for a whole block the size of the Kronecker matrix. The base class fixes the dimensions
 * at construction and derives the zero and identity checks from the two factors. Reading elements
 * is left to the typed subclasses. Partial views and splitting throw, and SplitSupported reports
 * false so callers can check first.
 */
namespace WELSATRO.Analysis.Common.Math.Matrix
{
    using WELSATRO.Analysis.Common.Math.Exceptions;
    using WELSATRO.Analysis.Common.Math.Operations;

    internal abstract class AunfMatrix<T> : AbstractMatrix<T>, IAunfMatrix<T>
    {
        protected AunfMatrix(ISparseMatrix<T> sparseMatrix, IKroneckerMatrix<T> kroneckerMatrix, OperationContext operationContext)
            : base(operationContext)
        {
            // Dimensions multiply: a 3 by 5 sparse matrix with a 4 by 2 Kronecker matrix gives 12
            // rows and 10 columns.
            this.Rows = sparseMatrix.Rows * kroneckerMatrix.Rows;
            this.Columns = sparseMatrix.Columns * kroneckerMatrix.Columns;

            this.SparseMatrix = sparseMatrix;
            this.KroneckerMatrix = kroneckerMatrix;
        }

        public ISparseMatrix<T> SparseMatrix { get; }

        public IKroneckerMatrix<T> KroneckerMatrix { get; }

        public sealed override long Rows { get; }

        public sealed override long Columns { get; }

        public sealed override bool IsZero
        {
            get
            {
                // The typed indexers multiply one entry from each factor, so either factor being
                // zero makes every element zero.
                return this.SparseMatrix.IsZero || this.KroneckerMatrix.IsZero;
            }
        }

        public sealed override bool IsIdentity
        {
            get
            {
                return this.SparseMatrix.IsIdentity && this.KroneckerMatrix.IsIdentity;
            }
        }

        public sealed override IMatrix<T> GetPartial(long rowStartIndex, long columnStartIndex, long rowLength, long columnLength, long rowStride = 1, long columnStride = 1)
        {
            throw new PartialNotSupportedException();
        }

        public sealed override IBlockMatrix<T> Split(long[] rowBlockLength, long[] columnBlockLength)
        {
            throw new SplitNotSupportedException();
        }

        public sealed override IBlockMatrix<T> WeakSplit(long[] rowBlockLength, long[] columnBlockLength)
        {
            throw new SplitNotSupportedException();
        }

        public sealed override bool SplitSupported
        {
            get
            {
                return false;
            }
        }
    }
}
