using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    /// <summary>
    /// Managed sparse storage that meets the disposable interface. Dispose does nothing because the
    /// garbage collector reclaims the columns.
    /// </summary>
    internal sealed class DisposableSparseMatrix<T> : SparseMatrix<T>, IDisposeableSparseMatrix<T>
    {
        public DisposableSparseMatrix(OperationContext operationContext, long rows, long columns)
            : base(operationContext, rows, columns)
        {
        }

        public void Dispose() { }
    }
}
