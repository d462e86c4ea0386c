/*
 * Matrix that also exposes a sparse matrix and a Kronecker matrix.
 */
namespace WELSATRO.Analysis.Common.Math.Matrix {
    public interface IAunfMatrix<T> : IMatrix<T> {
        ISparseMatrix<T> SparseMatrix { get; }
        IKroneckerMatrix<T> KroneckerMatrix { get; }
    }
}
