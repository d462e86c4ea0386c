using System;
using PeterO.Numbers;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math
{
    // Buffer provider that allocates vectors and matrices using high precision
    internal sealed class HighPrecisionBufferProvider : AbstractBufferProvider
    {
        /// <summary>
        /// Only EFloat elements are supported. Vectors start filled with EFloat.Zero and are not
        /// tracked, so Dispose has nothing to release.
        /// </summary>
        public override IVector<T> GetVector<T>(long length)
        {
            // To work with arrays, we need to know the type
            // That is why we have to check the type at runtime
            if (typeof(T) != typeof(EFloat))
            {
                throw new InvalidOperationException("Wrong data type");
            }

            var ret = Vectors.NewArray(length, EFloat.Zero);
            // The cast goes through object because C# rejects a direct conversion to IVector<T>
            // for an open T.
            return (IVector<T>)(object)ret;
        }

        public override ISparseMatrix<T> GetSparseMatrix<T>(long rows, long columns)
        {
            // To work with arrays, we need to know the type
            // That is why we have to check the type at runtime
            if (typeof(T) != typeof(EFloat))
            {
                throw new InvalidOperationException("Wrong data type");
            }

            return Matrices.NewSparseMatrix<T>(rows, columns);
        }
    }
}
