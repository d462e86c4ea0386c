/*
 * Declares parallel left multiplication of a vector by a sparse double matrix, in a plain and an
 * accumulating form, configured by a blocking factor that is fixed when the object is built.
 */
using System;
using WELSATRO.Analysis.Common.Math.LinearAlgebra;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Parallel;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    /// <summary>
    /// Provides parallel operations for sparse matrices of doubles.
    /// </summary>
    internal class NativeParallelSparseMatrixOperationsOfDouble :
        IVectorMatrixMultiplyFromLeftOperation<double>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<double>
    {
        /// <summary>
        /// Set once by the constructor; readonly keeps it fixed for the object's lifetime.
        /// </summary>
        private readonly long blockingFactor;

        public NativeParallelSparseMatrixOperationsOfDouble(long blockingFactor)
        {
            this.blockingFactor = blockingFactor;
        }
    }
}
