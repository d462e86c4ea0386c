/*
 * Holds truncated Poisson weights for the window Start..End and answers point and right-tail
 * queries on them. The weights are kept unnormalized and their total is exposed as
 * NormalizationFactor, so callers divide by it afterwards.
 */
namespace WELSATRO.Analysis.Markovian.Transient {
    internal class PoissonProbabilityCalculator : AbstractPoissonProbabilityCalculator {
        private double normalizationFactor;

        public override double NormalizationFactor {
            get { return this.normalizationFactor; }
        }

        public PoissonProbabilityCalculator(double alpha, double time, double tolerance)
            : base(alpha, time, tolerance) {
        }

        /// <summary>
        /// Weights is indexed from Start, and outside the window the weight is zero.
        /// </summary>
        public override double GetWeight(long n) {
            if (n < this.Start || n > this.End) {
                return 0.0;
            }

            return this.Weights[n - this.Start];
        }

        /// <summary>
        /// Mass of the weights from n upward. Below the mean it is found as the total weight less
        /// the left part, above the mean by summing from the right end, so that fewer terms are added.
        /// </summary>
        public override double GetRightTailWeight(long n) {
            // At or below Start, the tail covers the whole window, which is the total weight.
            if (n <= this.Start) {
                return this.NormalizationFactor;
            }

            if (n > this.End) {
                return 0.0;
            }

            if (n <= this.Mean) {
                // LeftTailCdf takes the place of the Start term, which the loop skips. Likewise,
                // RightTailCdf below stands for the End term.
                var sum = this.LeftTailCdf;
                for (var i = this.Start + 1; i < n; i++) {
                    sum += this.Weights[i - this.Start];
                }

                return this.NormalizationFactor - sum;
            } else {
                var sum = this.RightTailCdf;
                for (var i = this.End - 1; i >= n; i--) {
                    sum += this.Weights[i - this.Start];
                }

                return sum;
            }
        }

        /// <summary>
        /// The tolerance is split evenly between the two tails, so for example 1e-6 leaves 5e-7 for
        /// each.
        /// </summary>
        protected override void GetTruncationTolerance(double specifiedTolerance, out double leftTolerance, out double rightTolerance) {
            double tolerance = specifiedTolerance / 2.0;
            leftTolerance = tolerance;
            rightTolerance = tolerance;
        }

        /// <summary>
        /// Copies the Start..End window out of the temporary buffer, whose first index is tStart,
        /// and keeps totalWeight for normalization.
        /// </summary>
        protected override unsafe void PostProcessWeights(double* tWeights, long tStart, long tSize, double totalWeight) {
            for (var i = this.Start; i <= this.End; i++) {
                this.Weights[i - this.Start] = tWeights[i - tStart];
            }

            this.normalizationFactor = totalWeight;
        }
    }
}
