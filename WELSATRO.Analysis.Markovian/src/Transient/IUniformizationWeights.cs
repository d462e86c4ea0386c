using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Markovian.Transient
{
    /// <summary>
    /// Interface for classes that calculate and represent weights used in the
    /// uniformization algorithm.
    /// </summary>
    internal interface IUniformizationWeights
    {
        /// <summary>
        /// Gets the left truncation parameter.
        /// </summary>
        long LeftTruncation
        {
            // Terms with an index below this are dropped because their weights are negligible
            // within the tolerance.
            get;
        }

        /// <summary>
        /// Gets the right truncation parameter.
        /// </summary>
        long RightTruncation
        {
            // Together with LeftTruncation, this bounds the summed terms, so GetWeight only needs
            // to be meaningful between the two.
            get;
        }

        /// <summary>
        /// Gets the normalization factor.
        /// </summary>
        double NormalizationFactor
        {
            // Weights are presumably stored unscaled and divided by this factor.
            get;
        }

        /// <summary>
        /// Gets the Markov chain probability <c>gamma_n</c>.
        /// </summary>
        /// <param name="n">The point in time.</param>
        /// <returns>The probability.</returns>
        double GetWeight(long n);

        /// <summary>
        /// Gets the tail weight for time <c>n</c>.
        /// </summary>
        /// <param name="n">The point in time.</param>
        /// <returns>The tail weight.</returns>
        double GetRightTailWeight(long n);
    }
}
