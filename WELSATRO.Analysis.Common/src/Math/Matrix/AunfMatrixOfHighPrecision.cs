/*
 * Gives the EFloat variant its element reads, rounding the product with Precision.Context; writes
 * throw.
 */
namespace WELSATRO.Analysis.Common.Math.Matrix
{
    using System;
    using WELSATRO.Analysis.Common.Math.Exceptions;
    using WELSATRO.Analysis.Common.Math.Operations;

    using PeterO.Numbers;

    internal class AunfMatrixOfHighPrecision : AunfMatrix<EFloat>
    {
        public AunfMatrixOfHighPrecision(ISparseMatrix<EFloat> sparseMatrix, IKroneckerMatrix<EFloat> kroneckerMatrix,
            OperationContext operationContext)
            : base(sparseMatrix, kroneckerMatrix, operationContext)
        {
        }

        public override EFloat this[long rowIndex, long columnIndex]
        {
            get
            {
                // Division picks the block and the remainder picks the offset inside it. With a 2
                // by 3 Kronecker matrix, (5, 4) maps to sparse (2, 1) and Kronecker (1, 1).
                return this.SparseMatrix[rowIndex / this.KroneckerMatrix.Rows, columnIndex / this.KroneckerMatrix.Columns].Multiply(this.KroneckerMatrix[rowIndex % this.KroneckerMatrix.Rows, columnIndex % this.KroneckerMatrix.Columns], Precision.Context);
            }

            set
            {
                throw new OperationNotSupportedException();
            }
        }
    }
}
