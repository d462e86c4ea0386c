/*
 * Serves Poisson weights from a truncated window between Start and End, which the base class
 * determines. PostProcessWeights copies the kept weights and records their total as
 * NormalizationFactor without rescaling them. Point and right-tail queries are therefore answered
 * in unnormalized weights, measured against that total. The truncation tolerance is split evenly
 * between the left and right sides.
 */
namespace WELSATRO.Analysis.Markovian.HighPrecision
{
    using PeterO.Numbers;

    public class PoissonProbabilityCalculatorOfHighPrecision
        : AbstractPoissonProbabilityCalculatorOfHighPrecision
    {
        private EFloat normalizationFactor;

        public override EFloat NormalizationFactor
		{
            get { return normalizationFactor; }
		}

        public PoissonProbabilityCalculatorOfHighPrecision(EFloat alpha, EFloat time, EFloat tolerance,
			EContext context)
            : base(alpha, time, tolerance, context)
        {
        }

        /// <summary>
        /// Outside the window the weight is zero; inside, it is read at offset n - Start.
        /// </summary>
        public override EFloat GetWeight(long n)
        {
            if (n < Start || n > End)
            {
                return 0;
            }

            return Weights[n - Start];
        }

        /// <summary>
        /// Returns the right tail weight of Poisson distribution.
        /// </summary>
        /// <param name="n">Number of events.</param>
        /// <returns>Right tail weight.</returns>
        public override EFloat GetRightTailWeight(long n)
        {
            // At or before Start the whole window lies in the tail, so the full total is returned.
            // Past End nothing remains.
            if (n <= Start)
            {
                return NormalizationFactor;
            }
            else if (n > End)
            {
                return 0;
            }
            else if (n <= Mean)
            {
                // Below the mean, the tail is computed as the total weight minus the left
                // cumulative sum. Above it, the stored right tail is summed directly.
                EFloat leftTailSum = LeftTailCdf;
                // Adds the weights from Start+1 up to n-1 onto LeftTailCdf; subtracting that from
                // the total leaves the weight from n onward.
                for (long j = Start + 1; j < n; j++)
                {
                    leftTailSum = leftTailSum.Add(Weights[j - Start], this.precisionContext);
                }
                return NormalizationFactor.Subtract(leftTailSum, this.precisionContext);
            }
            else
            {
                EFloat rightTailSum = RightTailCdf;
                // Adds the weights from End-1 down to n onto RightTailCdf.
                for (long j = End - 1; j >= n; j--)
                {
                    rightTailSum = rightTailSum.Add(Weights[j - Start], this.precisionContext);
                }
                return rightTailSum;
            }
        }

        protected override void GetTruncationTolerance(EFloat specifiedTolerance,
            out EFloat leftTolerance, out EFloat rightTolerance)
        {
            // Example: a tolerance of 1e-10 allows 5e-11 to be cut on each side.
            EFloat halfTolerance = specifiedTolerance.Divide(EFloat.FromDouble(2), precisionContext);
            leftTolerance = halfTolerance;
            rightTolerance = halfTolerance;
        }

        protected override void PostProcessWeights(EFloat[] tWeights, long tStart, long tSize, EFloat totalWeight)
        {
            for (long i = Start; i <= End; i++)
            {
                Weights[i - Start] = tWeights[i - tStart];
            }

            // Kept as a separate total; the copied weights are not divided by it.
            this.normalizationFactor = totalWeight;
        }
    }
}
