/*
 * Scalar product whose operand is a MatrixColumnVector: the operand's Matrix computes
 * ScalarProductWithColumn against base at the stored ColumnIndex, and an operand of any other type
 * throws InvalidCastException.
 */
using System;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    internal class MatrixColumnVectorOperandScalarProductOperation<T>
        : IVectorScalarProductOperation<T>
    {
        T IVectorScalarProductOperation<T>.Invoke(IVector<T> @base, IVector<T> operand)
        {
            MatrixColumnVector<T> operandVector = (MatrixColumnVector<T>)operand;
            return operandVector.Matrix.ScalarProductWithColumn(operandVector.ColumnIndex, @base);
        }
    }
}
