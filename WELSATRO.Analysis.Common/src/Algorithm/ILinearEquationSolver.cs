/*
 * Declares the contract for a linear-system solver: callers set a matrix, a right-hand vector and
 * a starting guess, then read a result that the attributes mark as computed in place over the
 * guess.
 */
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;


namespace WELSATRO.Analysis.Common.Algorithm
{
    public interface ILinearEquationSolver : IAlgorithm
    {
        [Input]
        IMatrix<double> Matrix
        {
            get;
            set;
        }
        [Input]
        [CompatibleWith("Matrix", CompatibilityType.Right, CompatibilityLevel.Operand)]
        IVector<double> RightVector
        {
            get;
            set;
        }
        /// <summary>
        /// Mutable data is requested because the result overwrites this vector.
        /// </summary>
        [Input(MutableDataRequested = true)]
        [CompatibleWith("Matrix", CompatibilityType.Left, CompatibilityLevel.Operand)]
        IVector<double> InitialGuess
        {
            get;
            set;
        }
        [Output]
        [InPlace("InitialGuess")]
        IVector<double> ResultVector
        {
            get;
        }
    }
}
