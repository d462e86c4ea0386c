using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Matrix;

namespace WELSATRO.Analysis.Markovian.Decomposition
{
    /// <summary>
    /// Interface for algorithms that provide a LU decomposition of a matrix.
    /// </summary>
    public interface ILuDecompositionAlgorithm : IAlgorithm
    {
        /// <summary>
        /// Gets or sets the matrix that shall be decomposed.
        /// </summary>
        [Input(MutableDataRequested = true)]
        IMatrix<double> Matrix { get; set; }

        /// <summary>
        /// Gets or sets the method used for the decomposition.
        /// </summary>
        [Input]
        DecompositionMethod DecompositionMethod { get; set; }


        /// <summary>
        /// Gets the lower triangular matrix of the decomposition (if available).
        /// </summary>
        [CompatibleWith("Matrix")]
        [Output]
        IMatrix<double> LMatrix { get; }

        /// <summary>
        /// Gets the upper triangular matrix of the decomposition (if available).
        /// </summary>
        [CompatibleWith("Matrix")]
        [Output]
        IMatrix<double> UMatrix { get; }
    }
}
