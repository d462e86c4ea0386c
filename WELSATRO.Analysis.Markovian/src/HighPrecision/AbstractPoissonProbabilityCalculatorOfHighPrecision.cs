using System;
using WELSATRO.Analysis.Markovian.Transient;
using PeterO;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Markovian.HighPrecision
{
    /// <summary>
    /// Provides an implementation of the <see cref="IUniformizationWeights{T}"/> interface using high precision numbers of the PeterO numbers library.
    /// </summary>
    public abstract class AbstractPoissonProbabilityCalculatorOfHighPrecision : IUniformizationWeights<EFloat>
    {
        #region Member variables

        /// <summary>
        /// Every EFloat operation goes through this context, so its precision bounds the accuracy
        /// of all weights.
        /// </summary>
        protected readonly EContext precisionContext;

        /// <summary>
        /// Requested tolerances below 1e-50 are raised to this value.
        /// </summary>
        private readonly EFloat MinimumTolerance = EFloat.FromDouble(1e-50);
        private readonly EFloat VectorOnStackSize = EFloat.FromDouble(10000.0);
        /// <summary>
        /// Mw, Ma and Ms size and place the working window in the Fox-Glynn computation; see the
        /// sizing comments below.
        /// </summary>
        private const long Mw = 30;
        private const long Ma = 44;
        private const long Ms = 21;

        #endregion
        #region Properties

        /// <summary>
        /// Returns the mean of the distribution.
        /// </summary>
        protected long Mean { get; private set; }

        /// <summary>
        /// Returns the left truncation value of the distribution.
        /// </summary>
        public virtual long LeftTruncation { get { return Start; } }

        /// <summary>
        /// Returns the right truncation value of the distribution.
        /// </summary>
        public virtual long RightTruncation { get { return End; } }

        public abstract EFloat NormalizationFactor { get; }
        protected EFloat LeftTailCdf { get; private set; }
        protected EFloat RightTailCdf { get; private set; }
        protected EFloat[] Weights { get; private set; }
        protected long Start { get; private set; }
        protected long End { get; private set; }

        #endregion
        #region Constructor and helpers

        /// <summary>
        /// Instantiates a new object of type <see cref="AbstractPoissonProbabilityCalculatorOfHighPrecision"/>.
        /// </summary>
        /// <param name="alpha">The uniformization rate.</param>
        /// <param name="time">The analyzed point time.</param>
        /// <param name="tolerance">The precision of algorithm.</param>
        /// <param name="precisionContext">
        ///     The context, which defines capacities of high precision math operations.
        ///     It is recommended to set a precision equal to or larger than 237 in the context.
        ///     </param>
        public AbstractPoissonProbabilityCalculatorOfHighPrecision(EFloat alpha, EFloat time, EFloat tolerance, EContext precisionContext)
        {
            this.precisionContext = precisionContext;
            // The Poisson parameter is lambda = alpha * time.
            CalculateWeights(alpha.Multiply(time, precisionContext), tolerance);
        }

        void CalculateWeights(EFloat lambda, EFloat tolerance)
        {
            if (tolerance.CompareTo(MinimumTolerance) < 0)
            {
                tolerance = MinimumTolerance;
            }
            
            // equation 6 in Fox-Glynns paper
            long m = (long)lambda;
            // Mean is the truncated lambda, the mode at which the recursion is anchored; for
            // example, lambda = 12.7 gives m = 12.
            Mean = m;

            // equation 14 in Fox-Glynns paper
            // in case of double precision numbers it must be divided by the square root of underflow limit (that's why Mw is used not Mw * K, which was in the original paper).
            long tSize = (long)(Math.Sqrt(lambda.ToDouble()) * Mw) + Ma;

            // equation 15 in Fox-Glynns paper
            long tStart = Math.Max(m + Ms - tSize / 2, 0);
            var tWeights = new EFloat[tSize];
            // The returned total weight is needed by the subclass to normalise the weights.
            var totalWeight = CalculateWeights(lambda, tolerance, m, tStart, tWeights, tSize);
            PostProcessWeights(tWeights, tStart, tSize, totalWeight);
        }

        private EFloat CalculateWeights(EFloat lambda, EFloat tolerance, long m, long tStart, EFloat[] tWeights, long tSize)
        {
            // equation 16 in Fox- Glynns paper
            long index = m - tStart;
            // The mode gets the scale factor 2^176. All other weights are relative to it, which
            // keeps them far from underflow.
            tWeights[index] = EFloat.FromDouble(2.0).Pow(176, precisionContext);              // K is 2^176, thus because of rounding errors the value can be assigned directly.

            // equation 17 in Fox-Glynns paper
            index = m - tStart;
            while (index > 0)
            {
                // Downward recursion: w(k-1) = w(k) * k / lambda.
                tWeights[index - 1] = tWeights[index].Multiply(EFloat.FromInt64(index + tStart), precisionContext).Divide(lambda, precisionContext);
                --index;
            }

            // equation 18 in Fox-Glynns paper
            index = m - tStart + 1;
            while (index < tSize)
            {
                // Upward recursion: w(k) = w(k-1) * lambda / k.
                tWeights[index] = lambda.Multiply(tWeights[index - 1], precisionContext).Divide(EFloat.FromInt64(index + tStart), precisionContext);
                ++index;
            }

            // the total weight of all weights is denoted with W in the original paper
            // it is equal to 1/P(X=m)
            // RATIONALE recursive summation algorithm does probably not maintain numerical stability. A more stable algorithm should be used (e.g. pairwise or compensated summation).
            // In this way we keep the same algorithm for summation for all implementations.
            EFloat totalWeight = EFloat.Zero;

            // equation 19 in Fox-Glynns paper
            index = 0;
            while (index < m - tStart)
            {
                totalWeight = totalWeight.Add(tWeights[index], precisionContext);
                ++index;
            }

            // The right part is summed from the smallest values towards the mode, so small terms
            // are added before they would be absorbed.
            EFloat totalWeightRightTailPart = EFloat.Zero;
            index = tSize - 1;
            while (index >= m - tStart)
            {
                totalWeightRightTailPart = totalWeightRightTailPart.Add(tWeights[index], precisionContext);
                --index;
            }

            totalWeight = totalWeight.Add(totalWeightRightTailPart, precisionContext);

            EFloat leftTolerance, rightTolerance;

            GetTruncationTolerance(tolerance, out leftTolerance, out rightTolerance);

            // equation 24 in Fox-Glynns paper
            long j = 0;
            // Grows the left tail until it reaches leftTolerance * W. With a zero left tolerance
            // the loop does not run and Start stays at tStart.
            EFloat leftlimit = tWeights[j];
            EFloat leftTotalWeightTruncated = leftTolerance.Multiply(totalWeight, precisionContext);

            // There is no bounds check: the loop relies on the tolerance being reachable within
            // the window.
            while (leftlimit.CompareTo(leftTotalWeightTruncated) < 0)
            {
                leftlimit = leftlimit.Add(tWeights[++j], precisionContext);
            }

            Start = j + tStart;
            LeftTailCdf = leftlimit;

            // equation 25 in Fox-Glynns paper
            j = tSize - 1;
            EFloat rightlimit = tWeights[j];
            EFloat rightTotalWeightTruncated = rightTolerance.Multiply(totalWeight, precisionContext);
            // The same accumulation is done from the right end, and it determines End.
            while (rightlimit.CompareTo(rightTotalWeightTruncated) < 0)
            {
                rightlimit = rightlimit.Add(tWeights[--j], precisionContext);
            }

            End = j + tStart;
            RightTailCdf = rightlimit;

            // construct new array to make further calculations faster
            Weights = new EFloat[End - Start + 1];
            
            // Weights is only allocated here; PostProcessWeights fills it in.
            return totalWeight;
        }

        #endregion
        #region Virtual and abstract methods

        /// <summary>
        /// Returns the weight associated with n.
        /// </summary>
        public abstract EFloat GetWeight(long n);
        public abstract EFloat GetRightTailWeight(long n);
        protected abstract void GetTruncationTolerance(EFloat specifiedTolerance, out EFloat leftTolerance, out EFloat rightTolerance);
        /// <summary>
        /// Implementations must fill Weights for indices from Start to End, using the raw tWeights,
        /// which are indexed from tStart.
        /// </summary>
        protected abstract void PostProcessWeights(EFloat[] tWeights, long tStart, long tSize, EFloat totalWeight);

        #endregion
    }
}
