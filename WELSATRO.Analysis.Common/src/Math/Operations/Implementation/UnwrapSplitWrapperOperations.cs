/*
 * Removes split wrappers from each argument and re-runs the same operation on what they wrap.
 * Every vector or matrix argument goes through Unwrap, which replaces a VectorSplitWrapper or
 * MatrixSplitWrapper with its OriginalVector or OriginalMatrix and leaves any other object as it
 * is. The matching instance method is then called on the unwrapped base. Arguments are unwrapped
 * independently, so a call may mix wrapped and plain objects. Results of the scalar product, sum
 * and L1 norm are returned unchanged; only the inputs are unwrapped.
 */
using System;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    internal class UnwrapSplitWrapperOperations<T>
        : IVectorAddOperation<T>,
        IVectorScaleOperation<T>,
        IVectorAccumulateOperation<T>,
        IVectorElementwiseMultiplyOperation<T>,
        IVectorAccumulateElementwiseMultiplyOperation<T>,
        IVectorClearOperation<T>,
        IVectorClearFirstNOperation<T>,
        IMatrixAddOperation<T>,
        IMatrixScaleOperation<T>,
        IMatrixAccumulateOperation<T>,
        IMatrixClearOperation<T>,
        IVectorMatrixMultiplyFromLeftOperation<T>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<T>,
        IVectorMatrixMultiplyFromRightOperation<T>,
        IVectorMatrixAccumulateMultiplyFromRightOperation<T>,
        IVectorScalarProductOperation<T>,
        IVectorSumElementsOperation<T>,
        IVectorL1NormOperation<T>
    {
        /// <summary>
        /// Strips one layer only: if OriginalVector is itself a split wrapper, it is returned still
        /// wrapped. A null argument makes the as cast yield null, so null is returned.
        /// </summary>
        internal static IVector<T> Unwrap(IVector<T> vector)
        {
            VectorSplitWrapper<T> splitWrapper = vector as VectorSplitWrapper<T>;
            return (splitWrapper != null) ? (splitWrapper.OriginalVector) : (vector);
        }

        /// <summary>
        /// Matrix counterpart of the vector Unwrap, with the same single-layer and null behaviour.
        /// </summary>
        internal static IMatrix<T> Unwrap(IMatrix<T> matrix)
        {
            MatrixSplitWrapper<T> splitWrapper = matrix as MatrixSplitWrapper<T>;
            return (splitWrapper != null) ? (splitWrapper.OriginalMatrix) : (matrix);
        }

        void IVectorAddOperation<T>.Invoke(IVector<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor)
        {
            @base = Unwrap(@base);
            operand = Unwrap(operand);
            // Target is unwrapped as well, so the call writes into the original vector and not
            // into the wrapper object.
            target = Unwrap(target);
            @base.Add(operand, target, scaleFactor);
        }

        void IVectorScaleOperation<T>.Invoke(IVector<T> @base, IVector<T> target, double scaleFactor)
        {
            @base = Unwrap(@base);
            target = Unwrap(target);
            // The instance method takes scaleFactor before target, the reverse of this Invoke's
            // parameter order.
            @base.Scale(scaleFactor, target);
        }

        void IVectorAccumulateOperation<T>.Invoke(IVector<T> @base, IVector<T> target, double scaleFactor)
        {
            @base = Unwrap(@base);
            target = Unwrap(target);
            // Forwarded with target first and scaleFactor second, matching this Invoke's order,
            // unlike Scale above.
            @base.Accumulate(target, scaleFactor);
        }

        void IVectorElementwiseMultiplyOperation<T>.Invoke(IVector<T> @base, IVector<T> operand, IVector<T> target)
        {
            @base = Unwrap(@base);
            operand = Unwrap(operand);
            target = Unwrap(target);
            @base.ElementwiseMultiply(operand, target);
        }

        void IVectorAccumulateElementwiseMultiplyOperation<T>.Invoke(IVector<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor)
        {
            @base = Unwrap(@base);
            operand = Unwrap(operand);
            target = Unwrap(target);
            @base.AccumulateElementwiseMultiply(operand, target, scaleFactor);
        }

        void IVectorClearOperation<T>.Invoke(IVector<T> @base)
        {
            @base = Unwrap(@base);
            // This parameterless Clear differs from the Clear(length) used by the first-N variant
            // below.
            @base.Clear();
        }

        void IVectorClearFirstNOperation<T>.Invoke(IVector<T> @base, long length)
        {
            @base = Unwrap(@base);
            // Passes length on unchanged to the original vector's Clear.
            @base.Clear(length);
        }

        void IMatrixAddOperation<T>.Invoke(IMatrix<T> @base, IMatrix<T> operand, IMatrix<T> target, double scaleFactor)
        {
            @base = Unwrap(@base);
            operand = Unwrap(operand);
            target = Unwrap(target);
            @base.Add(operand, target, scaleFactor);
        }

        void IMatrixScaleOperation<T>.Invoke(IMatrix<T> @base, IMatrix<T> target, double scaleFactor)
        {
            @base = Unwrap(@base);
            target = Unwrap(target);
            // As with vectors, the matrix Scale method takes scaleFactor before target.
            @base.Scale(scaleFactor, target);
        }

        void IMatrixAccumulateOperation<T>.Invoke(IMatrix<T> @base, IMatrix<T> target, double scaleFactor)
        {
            @base = Unwrap(@base);
            target = Unwrap(target);
            @base.Accumulate(target, scaleFactor);
        }

        void IMatrixClearOperation<T>.Invoke(IMatrix<T> @base)
        {
            @base = Unwrap(@base);
            @base.Clear();
        }

        void IVectorMatrixMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target)
        {
            // The matrix and both vectors are unwrapped separately, so a wrapped matrix with plain
            // vectors also works.
            @base = Unwrap(@base);
            operand = Unwrap(operand);
            target = Unwrap(target);
            @base.MultiplyFromLeft(operand, target);
        }

        void IVectorMatrixAccumulateMultiplyFromLeftOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor)
        {
            @base = Unwrap(@base);
            operand = Unwrap(operand);
            target = Unwrap(target);
            @base.AccumulateMultiplyFromLeft(operand, target, scaleFactor);
        }

        void IVectorMatrixMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target)
        {
            @base = Unwrap(@base);
            operand = Unwrap(operand);
            target = Unwrap(target);
            @base.MultiplyFromRight(operand, target);
        }

        void IVectorMatrixAccumulateMultiplyFromRightOperation<T>.Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor)
        {
            @base = Unwrap(@base);
            operand = Unwrap(operand);
            target = Unwrap(target);
            @base.AccumulateMultiplyFromRight(operand, target, scaleFactor);
        }

        T IVectorScalarProductOperation<T>.Invoke(IVector<T> @base, IVector<T> operand)
        {
            @base = Unwrap(@base);
            operand = Unwrap(operand);
            // The scalar is computed on the originals and returned as is; nothing is wrapped on
            // the way out.
            return @base.ScalarProduct(operand);
        }

        T IVectorSumElementsOperation<T>.Invoke(IVector<T> @base)
        {
            @base = Unwrap(@base);
            return @base.Sum();
        }

        T IVectorL1NormOperation<T>.Invoke(IVector<T> @base)
        {
            @base = Unwrap(@base);
            return @base.L1Norm();
        }
    }
}
