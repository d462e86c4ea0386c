/*
 * Declares the contract for an LU decomposition: DecompositionMethod and Matrix are inputs, and
 * LMatrix and UMatrix are outputs tagged as matching Matrix in shape.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Markovian.Decomposition
{
    public interface ILuDecompositionAlgorithm<T> : IAlgorithm
    {
        [Input]
        DecompositionMethod DecompositionMethod
        {
            get;
            set;
        }

        /// <summary>
        /// The shown implementation writes both factors into Matrix itself, so the caller's matrix
        /// is overwritten by a run.
        /// </summary>
        [Input(MutableDataRequested = true)]
        IMatrix<T> Matrix
        {
            get;
            set;
        }

        [Output]
        [CompatibleWith("Matrix", CompatibilityType.Matching, CompatibilityLevel.Strict)]
        IMatrix<T> LMatrix
        {
            get;
        }

        [Output]
        [CompatibleWith("Matrix", CompatibilityType.Matching, CompatibilityLevel.Strict)]
        IMatrix<T> UMatrix
        {
            get;
        }
    }
}
