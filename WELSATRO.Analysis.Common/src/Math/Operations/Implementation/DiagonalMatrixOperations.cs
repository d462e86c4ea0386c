/*
 * Implements matrix-vector products for a matrix treated as diagonal, where each product reduces
 * to an elementwise multiply of the matrix's diagonal with the operand. For that reason left and
 * right multiplication share the same body. The generic class covers the plain and accumulating
 * products. The double and EFloat subclasses add the single-column scalar product, and the EFloat
 * one rounds through a stored EContext.
 */
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation {
    class DiagonalMatrixOperations<T> : IVectorMatrixMultiplyFromLeftOperation<T>, IVectorMatrixAccumulateMultiplyFromLeftOperation<T>, IVectorMatrixMultiplyFromRightOperation<T>, IVectorMatrixAccumulateMultiplyFromRightOperation<T> {
        /// <summary>
        /// Only the diagonal is read. For diagonal d and operand v the target gets d[i]*v[i] at
        /// each index, so d=(2,3) and v=(5,7) give (10,21).
        /// </summary>
        void IVectorMatrixMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target) => @base.GetDiagonal().ElementwiseMultiply(operand, target);
        /// <summary>
        /// Delegates to the diagonal's accumulating elementwise multiply with scaleFactor passed
        /// through, so the target is added to instead of overwritten.
        /// </summary>
        void IVectorMatrixAccumulateMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor) => @base.GetDiagonal().AccumulateElementwiseMultiply(operand, target, scaleFactor);
        void IVectorMatrixMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target) => @base.GetDiagonal().ElementwiseMultiply(operand, target);
        void IVectorMatrixAccumulateMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor) => @base.GetDiagonal().AccumulateElementwiseMultiply(operand, target, scaleFactor);
    }

    class DiagonalMatrixOperationsOfDouble : DiagonalMatrixOperations<double>, IVectorMatrixScalarProductWithColumnOperation<double> {
        /// <summary>
        /// Column j of a diagonal matrix is nonzero only at row j, so its product with the operand
        /// is d[j]*v[j]. For example, d[2]=4 and v[2]=0.5 give 2.
        /// </summary>
        public double Invoke(IMatrix<double> @base, IVector<double> operand, long columnIndex) => @base.GetDiagonal()[columnIndex] * operand[columnIndex];
    }

    class DiagonalMatrixOperationsOfHighPrecision : DiagonalMatrixOperations<EFloat>, IVectorMatrixScalarProductWithColumnOperation<EFloat> {
        /// <summary>
        /// Rounding context used by the EFloat multiply in the column product below.
        /// </summary>
        private readonly EContext context;

        public DiagonalMatrixOperationsOfHighPrecision(EContext context) {
            this.context = context;
        }

        public EFloat Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, long columnIndex) => @base.GetDiagonal()[columnIndex].Multiply(operand[columnIndex], this.context);
    }
}
