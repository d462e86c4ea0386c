/*
 * Declares a transient solver's inputs (GeneratorMatrix, InitialDistribution, Time, IsAccumulated,
 * Tolerance) and its output ResultDistribution, with the initial vector's shape tied to
 * GeneratorMatrix.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Markovian.Transient
{
    public interface ITransientSolver<T> : IAlgorithm
    {
        [Input]
        IMatrix<T> GeneratorMatrix { get; set; }

        [Input(MutableDataRequested = true)]
        [CompatibleWith("GeneratorMatrix", CompatibilityType.Vector | CompatibilityType.Matching,
            CompatibilityLevel.Strict)]
        IVector<T> InitialDistribution { get; set; }

        [Input]
        double Time { get; set; }

        [Input]
        bool IsAccumulated { get; set; }

        [Input]
        double Tolerance { get; set; }

        /// <summary>
        /// In the shown high-precision implementation this property returns InitialDistribution
        /// itself, so reading the result means reading the overwritten input.
        /// </summary>
        [Output]
        [InPlace("InitialDistribution")]
        IVector<T> ResultDistribution { get; }
    }
}
