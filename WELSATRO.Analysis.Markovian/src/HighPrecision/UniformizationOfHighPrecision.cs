/*
 * Computes a transient distribution by uniformization in EFloat arithmetic, with precision set by
 * PrecisionContext. Each step turns the previous vector u into u times GeneratorMatrix times
 * 1/alpha, plus u. The vectors between the left and right truncation points are summed with
 * weights, and the sum is divided by the normalization factor to give the result. The weights come
 * from one of two calculators, chosen by IsAccumulated. The loop stops early once successive
 * vectors differ by at most Tolerance/4 in 1-norm.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Markovian.Transient;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Markovian.HighPrecision
{
    public class UniformizationOfHighPrecision : AbstractAlgorithm, ITransientSolver<EFloat>
    {
        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        [Input]
        public EContext PrecisionContext { get; set; }

        public IMatrix<EFloat> GeneratorMatrix { get; set; }

        public IVector<EFloat> InitialDistribution { get; set; }

        public double Time { get; set; }

        public bool IsAccumulated { get; set; }

        public double Tolerance { get; set; }

        /// <summary>
        /// Returns the input vector itself, so the weighted sum is built over InitialDistribution
        /// and replaces it.
        /// </summary>
        public IVector<EFloat> ResultDistribution
        {
            get { return InitialDistribution; }
        }

        /// <summary>
        /// Both calculators receive the same alpha, Time, Tolerance and precision context; the
        /// choice depends only on IsAccumulated.
        /// </summary>
        private IUniformizationWeights<EFloat> GetWeights(EFloat alpha)
        {
            if (IsAccumulated)
            {
                return new AccumulatedUniformizationProbabilityCalculatorOfHighPrecision(
                    alpha, EFloat.FromDouble(Time), EFloat.FromDouble(Tolerance), PrecisionContext);
            }
            else
            {
                return new PoissonProbabilityCalculatorOfHighPrecision(
                    alpha, EFloat.FromDouble(Time), EFloat.FromDouble(Tolerance), PrecisionContext);
            }
        }

        protected override void DoExecute()
        {
            var alpha = MarkovianUtil.CalculateAlpha(GeneratorMatrix, PrecisionContext);
            // Computed once, so each step multiplies instead of dividing.
            var alphaReciprocal = EFloat.One.Divide(alpha, PrecisionContext);
            var weights = GetWeights(alpha);

            var leftTruncation = weights.LeftTruncation;
            var rightTruncation = weights.RightTruncation;
            var normalizationFactor = weights.NormalizationFactor;

            var eps = EFloat.FromDouble(Tolerance).Divide(EFloat.FromDouble(4.0), PrecisionContext);
            // Integer division spaces progress reports about 100 apart. For example,
            // rightTruncation 501 gives step 5, so reports come at iterations 1, 6, 11 and so on;
            // below 101 the step is 1.
            var step = System.Math.Max((rightTruncation - 1) / 100, 1);

            ProgressReporter.ReportMessage(ReportMessageLevel.Debug,
                "left truncation point={0}, right truncation point={1}", leftTruncation, rightTruncation);                                            

            long iteration;
            using (var bufferProvider = BufferProviderFactory.Make())
            {
                var uprev = bufferProvider.GetCompatibleVector(InitialDistribution);
                var ucurr = bufferProvider.GetCompatibleVector(InitialDistribution);

                // Must happen before anything writes ResultDistribution: that vector is
                // InitialDistribution, and step 0 would be lost otherwise.
                Vectors.Set(uprev, InitialDistribution);

                if (weights.LeftTruncation <= 0)
                {
                    // The term for step 0 counts only when the left truncation point is 0, or -1
                    // where nothing is truncated. Otherwise accumulation starts from zero.
                    var initialWeight = weights.GetWeight(0);
                    for (long i = 0; i < uprev.Length; ++i)
                    {
                        ResultDistribution[i] = uprev[i].Multiply(initialWeight, PrecisionContext);
                    }
                }
                else
                {
                    ResultDistribution.Clear();
                }

                for (iteration = 1; iteration <= rightTruncation; iteration++)
                {
                    // ucurr is fully rewritten here, so the stale buffer swapped in at the end of
                    // the previous step needs no clearing.
                    GeneratorMatrix.MultiplyFromLeft(uprev, ucurr);
                    for (long i = 0; i < ucurr.Length; ++i)
                    {
                        ucurr[i] = ucurr[i].Multiply(alphaReciprocal, PrecisionContext).Add(uprev[i], PrecisionContext);
                    }

                    // check for premature termination
                    // 1-norm of the difference between successive vectors
                    EFloat diff = EFloat.Zero;
                    for (long i = 0; i < uprev.Length; ++i)
                    {
                        diff = diff.Add((uprev[i].Subtract(ucurr[i], PrecisionContext)).Abs(PrecisionContext));
                    }
                    // Once successive vectors stop changing, every later term is taken to equal
                    // ucurr, so the weight from this iteration onward is applied to it at once
                    // through GetRightTailWeight.
                    if (diff.CompareTo(eps) <= 0)
                    {
                        string message;
                        // Before the left truncation point no weighted term has been added yet, so
                        // ucurr itself becomes the result; this return also skips the
                        // normalization division below.
                        if (iteration <= leftTruncation)
                        {
                            message = string.Format("iteration {0} reached steady state before the left truncation point (difference L1-norm={1:0.000E+00})", iteration, diff);
                            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, message);
                            Vectors.Set(ResultDistribution, ucurr);
                            return;
                        }
                        else
                        {
                            message = string.Format("iteration {0} reached steady state (difference L1-norm={1:0.000E+00})", iteration, diff);
                            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, message);
                            var tailWeight = weights.GetRightTailWeight(iteration);
                            for (long i = 0; i < ucurr.Length; ++i)
                            {
                                ResultDistribution[i] = ResultDistribution[i].Add(ucurr[i].Multiply(tailWeight, PrecisionContext), PrecisionContext);
                            }
                        }
                        break;
                    }
                    // Swapping the references reuses the two buffers; afterwards uprev holds the
                    // newest vector, which the weighting and the next step read.
                    var temp = ucurr;
                    ucurr = uprev;
                    uprev = temp;

                    // Steps before the left truncation point only advance the vector and add
                    // nothing to the sum.
                    if (iteration >= leftTruncation)
                    {
                        EFloat weight = weights.GetWeight(iteration);
                        for (long i = 0; i < uprev.Length; ++i)
                        {
                            ResultDistribution[i] = ResultDistribution[i].Add(uprev[i].Multiply(weight, PrecisionContext), PrecisionContext);
                        }
                    }

                    if ((iteration - 1) % step == 0)
                    {
                        ReportProgress(iteration, rightTruncation);
                    }

                    CancellationToken.ThrowIfCancellationRequested();
                }
            }

            // Divides the accumulated sum by the normalization factor; for example, a factor of
            // 0.5 doubles every entry.
            for (long i = 0; i < ResultDistribution.Length; ++i)
            {
                ResultDistribution[i] = ResultDistribution[i].Divide(normalizationFactor, PrecisionContext);
            }

            if (iteration == rightTruncation && (iteration - 1) % step != 0)
            {
                ReportProgress(rightTruncation, rightTruncation);
            }
        }

        private void ReportProgress(long iteration, long rightTruncation)
        {
            ProgressReporter.ReportPercentage((double)iteration / (double)rightTruncation);
            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "iteration {0} of {1}", iteration, rightTruncation);
        }
    }
}
