/*
 * Gives the double-typed variant its element reads; writes throw.
 */
namespace WELSATRO.Analysis.Common.Math.Matrix
{
    using WELSATRO.Analysis.Common.Math.Exceptions;
    using WELSATRO.Analysis.Common.Math.Operations;

    internal sealed class AunfMatrixOfDouble : AunfMatrix<double>
    {
        public AunfMatrixOfDouble(ISparseMatrix<double> sparseMatrix, IKroneckerMatrix<double> kroneckerMatrix,
            OperationContext operationContext)
            : base(sparseMatrix, kroneckerMatrix, operationContext)
        {
        }

        public override double this[long rowIndex, long columnIndex]
        {
            get
            {
                // Integer division selects the sparse entry for the block, and the remainder
                // selects the position inside it. With a 2 by 3 Kronecker matrix, element (5, 4)
                // is sparse (2, 1) times Kronecker (1, 1).
                return this.SparseMatrix[rowIndex / this.KroneckerMatrix.Rows, columnIndex / this.KroneckerMatrix.Columns]
                    * this.KroneckerMatrix[rowIndex % this.KroneckerMatrix.Rows, columnIndex % this.KroneckerMatrix.Columns];
            }

            set
            {
                throw new OperationNotSupportedException();
            }
        }
    }
}
