/*
 * Turns the base class's Fox-Glynn Poisson weights for lambda = alpha·time into tail probabilities
 * P(N ≥ i) over [Start, End] and reports alpha as NormalizationFactor. GetWeight reads one tail
 * value at n + 1 and GetRightTailWeight sums them from n + 1 upward, and all of them are filled
 * while the base constructor runs.
 */
using PeterO;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Markovian.HighPrecision
{
    public class AccumulatedUniformizationProbabilityCalculatorOfHighPrecision : AbstractPoissonProbabilityCalculatorOfHighPrecision
    {
        private readonly EFloat alpha;

        public override EFloat NormalizationFactor { get { return alpha; } }

        /// <summary>
        /// Reported as -1 whatever Start is, so callers begin at n = -1, where GetWeight reads P(N
        /// &gt; -1).
        /// </summary>
        public override long LeftTruncation { get { return -1; } }

        public AccumulatedUniformizationProbabilityCalculatorOfHighPrecision(EFloat alpha, EFloat time, EFloat tolerance, EContext context) 
            : base(alpha, time, tolerance, context)
        {
            // Set only after the base constructor has already called GetTruncationTolerance and
            // PostProcessWeights, so neither override may read this field.
            this.alpha = alpha;
        }

        public override EFloat GetWeight(long n)
        {
            // Weights hold P(N >= n), so P(N > n) is read at n + 1. Below Start the complementary
            // tail probability is taken as exactly 1.
            n++;
            if (n < this.Start) 
            {
                return EFloat.One;
            }

            if (n > End)
            {
                return EFloat.Zero;
            }
            return Weights[n - Start];
        }

        public override EFloat GetRightTailWeight(long n)
        {
            EFloat result = EFloat.Zero;
            EFloat leftTailAdjustment = EFloat.Zero;
            n++;
            // Example with Start = 5 and n = 2: n becomes 3, indices 3 and 4 lie below Start and
            // each counts 1, giving an adjustment of 2, and the loop then adds Weights for 5
            // through End.
            if (n < Start)
            {
                leftTailAdjustment = EFloat.FromInt64(Start - n);
                n = Start;
            }
            // Summed from End downward, so the smallest tail values are added first.
            for (long i = End; i >= n; --i)
            {
                result = result.Add(Weights[i - Start], precisionContext);
            }
            return result.Add(leftTailAdjustment, precisionContext);
        }

        protected override void GetTruncationTolerance(EFloat specifiedTolerance, out EFloat leftTolerance, out EFloat rightTolerance)
        {
            // With a zero left tolerance the left truncation search in the base class stops at its
            // first weight, so no left mass is cut away.
            leftTolerance = EFloat.Zero;
            rightTolerance = specifiedTolerance;
        }

        protected override void PostProcessWeights(EFloat[] tWeights, long tStart, long tSize, EFloat totalWeight)
        {
            // leftTail starts as the mass strictly before Start. For i below Mean the weight is 1
            // minus the mass up to i-1 divided by W.
            EFloat leftTail = LeftTailCdf.Subtract(tWeights[Start - tStart], precisionContext);
            // Slots from Start up to Mean - 1 come from this branch, and slots from Mean to End
            // from the right branch below.
            for (long i = this.Start; i < this.Mean; ++i)
            {
                Weights[i - Start] = EFloat.One.Subtract(leftTail.Divide(totalWeight, precisionContext), precisionContext);
                leftTail = leftTail.Add(tWeights[i - tStart], precisionContext);
            }

            // rightTail starts as the mass strictly after End; adding weight i before storing
            // makes each slot the mass from i upward over W, that is P(N ≥ i) including i.
            EFloat rightTail = RightTailCdf.Subtract(tWeights[End - tStart], precisionContext);
            for (long i = End; i >= Mean; --i)
            {
                rightTail = rightTail.Add(tWeights[i - tStart], precisionContext);
                Weights[i - Start] = rightTail.Divide(totalWeight, precisionContext);
            }
        }
    }
}
