using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    /// <summary>
    /// Managed sparse storage that meets the disposable interface. Dispose does nothing because the
    /// garbage collector reclaims the columns. Unlike the plain sparse matrix it accumulates into
    /// elements, also from several threads at once.
    /// </summary>
    internal sealed class DisposableSparseMatrixOfDouble : SparseMatrix<double>, IDisposeableSparseMatrix<double>
    {
        public DisposableSparseMatrixOfDouble(OperationContext operationContext, long rows, long columns)
            : base(operationContext, rows, columns)
        {
        }

        void ISparseMatrix<double>.AddValueToElement(long rowIndex, long columnIndex, double value)
        {
            lock (this)
            {
                this[rowIndex, columnIndex] += value;
            }
        }

        public void Dispose() { }
    }
}
