using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Algorithm.Metadata;

namespace WELSATRO.Analysis.Markovian.Transient
{
    /// <summary>
    /// Interface for transient solvers.
    /// </summary>
    public interface ITransientSolver : IAlgorithm
    {
        /// <summary>
        /// Gets or sets the generator matrix of the system.
        /// </summary>
        [Input]
        IMatrix<double> GeneratorMatrix
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the initial distribution.
        /// </summary>
        [Input(MutableDataRequested = true)]
        [CompatibleWith("GeneratorMatrix", CompatibilityType.RowsEqual)]
        IVector<double> InitialDistribution
        {
            // Marked as requesting mutable data because the result is produced in place in this
            // vector, so the caller's initial distribution is overwritten.
            get;
            set;
        }

        /// <summary>
        /// Gets the resulting distribution.
        /// </summary>
        [InPlace("InitialDistribution")]
        [Output]
        IVector<double> ResultDistribution
        {
            // Shares storage with InitialDistribution, so reading it after solving gives the same
            // vector object rather than a separate copy.
            get;
        }

        /// <summary>
        /// Gets or sets the time.
        /// </summary>
        [Input]
        double Time
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether there is accumulation.
        /// </summary>
        [Input]
        bool IsAccumulated
        {
            // When set, the result accumulates the distribution over the interval up to Time
            // instead of giving it at the single point Time.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the tolerance in the induced numerical error.
        /// </summary>
        [Input]
        double Tolerance
        {
            // Bounds the probability mass dropped by truncation; a smaller value widens the range
            // of terms that must be summed.
            get;
            set;
        }
    }
}
