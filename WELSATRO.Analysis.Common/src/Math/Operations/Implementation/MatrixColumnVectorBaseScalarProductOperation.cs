/*
 * Scalar product whose base is a MatrixColumnVector, handed to the owning Matrix's
 * ScalarProductWithColumn with the stored ColumnIndex; any other base type throws
 * InvalidCastException at the cast.
 */
using System;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    internal class MatrixColumnVectorBaseScalarProductOperation<T>
        : IVectorScalarProductOperation<T>
    {
        T IVectorScalarProductOperation<T>.Invoke(IVector<T> @base, IVector<T> operand)
        {
            MatrixColumnVector<T> baseVector = (MatrixColumnVector<T>)@base;
            return baseVector.Matrix.ScalarProductWithColumn(baseVector.ColumnIndex, operand);
        }
    }
}
