/*
 * Double-valued vector and matrix operations for the case where the operand, not the base, is an
 * IdentityVector. Each method casts the operand to IdentityVector and uses its NonzeroIndex to
 * pick one entry, one row or one column instead of multiplying element by element. The vector
 * results mirror the base-side operations: the identity operand contributes a single 1 at
 * NonzeroIndex. Matrix products reduce to copying or accumulating one row or column that the
 * matrix returns through GetRow or GetColumn.
 */
using System;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    internal class IdentityVectorOperandOperations
        : IVectorAddOperation<double>,
        IVectorElementwiseMultiplyOperation<double>,
        IVectorAccumulateElementwiseMultiplyOperation<double>,
        IVectorMatrixMultiplyFromLeftOperation<double>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<double>,
        IVectorMatrixMultiplyFromRightOperation<double>,
        IVectorMatrixAccumulateMultiplyFromRightOperation<double>,
        IVectorScalarProductOperation<double>,
        IVectorMatrixScalarProductWithColumnOperation<double>
    {
        void IVectorAddOperation<double>.Invoke(IVector<double> @base, IVector<double> operand, IVector<double> target, double scaleFactor)
        {
            IdentityVector operandVector = (IdentityVector)operand;

            // Target becomes a copy of base with scaleFactor added at NonzeroIndex: base (1, 1),
            // index 0 and scale 2 give (3, 1).
            Vectors.Set<double>(target, @base);
            target[operandVector.NonzeroIndex] += scaleFactor;
        }

        void IVectorElementwiseMultiplyOperation<double>.Invoke(IVector<double> @base, IVector<double> operand, IVector<double> target)
        {
            IdentityVector operandVector = (IdentityVector)operand;

            // Clear zeroes the first base.Length entries, so the += that follows acts like a plain
            // assignment of base's value at NonzeroIndex.
            target.Clear(@base.Length);
            target[operandVector.NonzeroIndex] += @base[operandVector.NonzeroIndex];
        }

        void IVectorAccumulateElementwiseMultiplyOperation<double>.Invoke(IVector<double> @base, IVector<double> operand, IVector<double> target, double scaleFactor)
        {
            IdentityVector operandVector = (IdentityVector)operand;

            // Only target's entry at NonzeroIndex is touched; the rest of target is left as it
            // was.
            target[operandVector.NonzeroIndex] += @base[operandVector.NonzeroIndex] * scaleFactor;
        }

        void IVectorMatrixMultiplyFromLeftOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand, IVector<double> target)
        {
            IdentityVector operandVector = (IdentityVector)operand;
            // The product with the identity operand reduces to the column of base at NonzeroIndex,
            // which is copied whole into target.
            IVector<double> matrixColumn = @base.GetColumn(operandVector.NonzeroIndex);

            Vectors.Set<double>(target, matrixColumn);
        }

        void IVectorMatrixAccumulateMultiplyFromLeftOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand, IVector<double> target, double scaleFactor)
        {
            IdentityVector operandVector = (IdentityVector)operand;
            IVector<double> matrixColumn = @base.GetColumn(operandVector.NonzeroIndex);
            // Adds scaleFactor times that column into target's existing values instead of
            // overwriting them.
            target.Accumulate(matrixColumn, scaleFactor);
        }

        void IVectorMatrixMultiplyFromRightOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand, IVector<double> target)
        {
            IdentityVector operandVector = (IdentityVector)operand;
            // This variant selects the row of base at NonzeroIndex where the left-hand one takes
            // the column.
            IVector<double> matrixRow = @base.GetRow(operandVector.NonzeroIndex);

            Vectors.Set<double>(target, matrixRow);
        }

        void IVectorMatrixAccumulateMultiplyFromRightOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand, IVector<double> target, double scaleFactor)
        {
            IdentityVector operandVector = (IdentityVector)operand;
            IVector<double> matrixRow = @base.GetRow(operandVector.NonzeroIndex);
            target.Accumulate(matrixRow, scaleFactor);
        }

        double IVectorScalarProductOperation<double>.Invoke(IVector<double> @base, IVector<double> operand)
        {
            IdentityVector operandVector = (IdentityVector)operand;
            return @base[operandVector.NonzeroIndex];
        }

        double IVectorMatrixScalarProductWithColumnOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand, long columnIndex)
        {
            IdentityVector operandVector = (IdentityVector)operand;
            // The scalar product of column columnIndex with the unit operand is the single matrix
            // entry in row NonzeroIndex of that column.
            return @base[operandVector.NonzeroIndex, columnIndex];
        }
    }
}
