/*
 * Contract for solving a system given by a matrix and right-hand vector. The attributes tie each
 * vector's size to the matrix side it meets. They also ask for a mutable initial guess and name
 * that guess as the storage of the result.
 */
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Algorithm {
    
    public interface ILinearEquationSolver<T> : IAlgorithm {

        [Input]
        IMatrix<T> Matrix { get; set; }

        [Input]
        [CompatibleWith("Matrix", CompatibilityType.Right, CompatibilityLevel.Operand)]
        IVector<T> RightVector { get; set; }

        [Input(MutableDataRequested = true)]
        [CompatibleWith("Matrix", CompatibilityType.Left, CompatibilityLevel.Operand)]
        IVector<T> InitialGuess { get; set; }

        [Output]
        [InPlace("InitialGuess")]
        IVector<T> ResultVector { get; }

    }

}
