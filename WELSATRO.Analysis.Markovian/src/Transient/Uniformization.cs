/*
 * Computes a transient distribution by uniformization, pushing the distribution through the
 * uniformized chain one power at a time and summing the powers between the truncation points with
 * their Poisson weights. When two successive powers differ by at most a quarter of Tolerance, the
 * remaining tail weight goes to the current vector and the loop stops. The sum is then divided by
 * the normalization factor of the weights, and the result overwrites InitialDistribution.
 */
using System;
using System.Linq;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Algorithm;
using System.Threading;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math.Matrix;

namespace WELSATRO.Analysis.Markovian.Transient {
    public class Uniformization : AbstractAlgorithm, ITransientSolver<double> {
        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        public IMatrix<double> GeneratorMatrix { get; set; }

        public IVector<double> InitialDistribution { get; set; }

        public double Time { get; set; }

        public bool IsAccumulated { get; set; }

        public double Tolerance { get; set; }

        public IVector<double> ResultDistribution {
            get { return this.InitialDistribution; }
        }

        private IUniformizationWeights<double> GetWeights(double alpha) {
            if (this.IsAccumulated) {
                return new AccumulatedUniformizationProbabilityCalculator(alpha, this.Time, this.Tolerance);
            } else {
                return new PoissonProbabilityCalculator(alpha, this.Time, this.Tolerance);
            }
        }

        protected override void DoExecute() {
            // The rate α is the largest diagonal magnitude, and its reciprocal scales each step.
            double maxRate = MarkovianUtil.CalculateAlpha(this.GeneratorMatrix);
            var uniformizationFactor = 1.0 / maxRate;
            var uw = this.GetWeights(maxRate);
            long leftTruncationPoint = uw.LeftTruncation;
            long rightTruncationPoint = uw.RightTruncation;
            double normalizationFactor = uw.NormalizationFactor;
            double badnessTolerance = this.Tolerance / 4.0;

            // Reports roughly every hundredth of the run. For example, a right truncation point of
            // 1001 gives interval 10, so reports fall on iterations 1, 11, 21 and so on.
            long reportInterval = Math.Max((rightTruncationPoint - 1) / 100, 1);

            this.ProgressReporter.ReportMessage(ReportMessageLevel.Diagnostic, "left truncation point={0}, right truncation point={1}", leftTruncationPoint, rightTruncationPoint);

            using (var bufferProvider = this.BufferProviderFactory.Make()) {
                var oldDistribution = this.InitialDistribution;
                var transientDistribution = bufferProvider.GetCompatibleVector<double>(oldDistribution);
                var normalizationVector = bufferProvider.GetCompatibleVector<double>(oldDistribution);

                // This copy must come before the writes below, since ResultDistribution is the
                // same vector as InitialDistribution.
                Vectors.Set(transientDistribution, this.InitialDistribution);
                // The zeroth power only contributes when the left truncation point is zero, or -1
                // where nothing is truncated.
                if (uw.LeftTruncation <= 0) {
                    transientDistribution.Scale(uw.GetWeight(0), this.ResultDistribution);
                } else {
                    this.ResultDistribution.Clear();
                }

                long iteration;
                for (iteration = 1; iteration <= rightTruncationPoint; iteration++) {
                    // normalizationVector receives the next power, which is the product with the
                    // generator scaled by 1/α plus the current vector.
                    this.GeneratorMatrix.MultiplyFromLeft(transientDistribution, normalizationVector);
                    normalizationVector.Scale(uniformizationFactor);
                    normalizationVector.Add(transientDistribution, 1.0);

                    double diffNorm = 0.0;
                    for (long j = 0; j < transientDistribution.Length; j++) {
                        diffNorm += Math.Abs(transientDistribution[j] - normalizationVector[j]);
                    }

                    if (diffNorm <= badnessTolerance) {
                        // Reaching steady state before any weighted term puts all weight on this
                        // vector, so it is returned as is, without the division below.
                        if (iteration <= leftTruncationPoint) {
                            this.ProgressReporter.ReportMessage(ReportMessageLevel.Diagnostic, "iteration {0} reached steady state before the left truncation point (difference L1-norm={1:0.000E+00})", iteration, diffNorm);
                            Vectors.Set(this.ResultDistribution, normalizationVector);
                            return;
                        } else {
                            this.ProgressReporter.ReportMessage(ReportMessageLevel.Diagnostic, "iteration {0} reached steady state (difference L1-norm={1:0.000E+00})", iteration, diffNorm);
                            // The tail weight from this iteration upward stands in for every
                            // remaining term. The break skips the addition of this iteration's own
                            // weight below.
                            this.ResultDistribution.Add(normalizationVector, uw.GetRightTailWeight(iteration));
                            break;
                        }
                    }

                    // The swap leaves the new power in transientDistribution and reuses the old
                    // buffer on the next pass.
                    var swapVector = normalizationVector;
                    normalizationVector = transientDistribution;
                    transientDistribution = swapVector;

                    if (iteration >= leftTruncationPoint) {
                        double poissonWeight = uw.GetWeight(iteration);
                        this.ResultDistribution.Add(transientDistribution, poissonWeight);
                    }

                    if ((iteration - 1) % reportInterval == 0) {
                        this.ReportProgress(iteration, rightTruncationPoint);
                    }

                    this.CancellationToken.ThrowIfCancellationRequested();
                }

                // Dividing by the total weight kept by the calculator rescales the truncated sum.
                for (long j = 0; j < this.ResultDistribution.Length; j++) {
                    this.ResultDistribution[j] /= normalizationFactor;
                }

                // A full run leaves iteration one past the right truncation point, so this final
                // report only follows a break on that last iteration.
                if (iteration == rightTruncationPoint && (iteration - 1) % reportInterval != 0) {
                    this.ReportProgress(rightTruncationPoint, rightTruncationPoint);
                }
            }
        }

        private void ReportProgress(long iteration, long rightTruncation) {
            this.ProgressReporter.ReportPercentage((double)iteration / rightTruncation);
            this.ProgressReporter.ReportMessage(ReportMessageLevel.Diagnostic, "iteration {0} of {1}", iteration, rightTruncation);
        }
    }
}
