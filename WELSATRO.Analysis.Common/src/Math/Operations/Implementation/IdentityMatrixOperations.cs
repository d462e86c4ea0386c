/*
 * Implements matrix-vector operations for a matrix treated as the identity, without reading the
 * matrix at all. Plain products copy the operand into the target. Accumulating products hand the
 * operand and scale to its Accumulate. The column scalar product returns the operand's entry at
 * that column.
 */
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation {
    class IdentityMatrixOperations<T> : IVectorMatrixMultiplyFromLeftOperation<T>, IVectorMatrixAccumulateMultiplyFromLeftOperation<T>, IVectorMatrixMultiplyFromRightOperation<T>, IVectorMatrixAccumulateMultiplyFromRightOperation<T>, IVectorMatrixScalarProductWithColumnOperation<T> {
        /// <summary>
        /// Identity times v is v, so left and right products both reduce to copying operand into
        /// target.
        /// </summary>
        void IVectorMatrixMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target) => Vectors.Set(target, operand);
        void IVectorMatrixAccumulateMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor) => operand.Accumulate(target, scaleFactor);
        void IVectorMatrixMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target) => Vectors.Set(target, operand);
        void IVectorMatrixAccumulateMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor) => operand.Accumulate(target, scaleFactor);
        /// <summary>
        /// Column j of the identity is the unit vector e_j, so its dot product with the operand is
        /// simply operand[j].
        /// </summary>
        T IVectorMatrixScalarProductWithColumnOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, long columnIndex) => operand[columnIndex];
    }
}
