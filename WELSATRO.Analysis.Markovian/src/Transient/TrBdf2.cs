/*
 * Advances a distribution over Time with TR-BDF2, which takes a trapezoidal stage to the fraction
 * Gamma of each step and then a BDF2 stage to its end. The inner solver handles both stages on one
 * weighted identity-plus-generator matrix whose weights are reset before each solve. A local error
 * estimate sets adaptive step sizes against a running error budget. A rejected step is retried
 * from the unchanged y and yp with a smaller h.
 */
using System;
using System.Linq;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math.Matrix;

namespace WELSATRO.Analysis.Markovian.Transient {
    public class TrBdf2 : AbstractAlgorithm, ITransientSolver<double> {
        private double gamma = 2.0 - Math.Sqrt(2.0);

        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        [Dependency]
        [ProvidedInputs("Matrix", "RightVector", "InitialGuess")]
        public ILinearEquationSolver<double> InnerLinearEquationSolver { get; set; }

        public IMatrix<double> GeneratorMatrix { get; set; }

        public IVector<double> InitialDistribution { get; set; }

        public double Time { get; set; }

        public bool IsAccumulated {
            get { return false; }

            set {
                if (value) {
                    throw new NotSupportedException("Accumulated calculation is not supported.");
                }
            }
        }

        public double Tolerance { get; set; }

        public IVector<double> ResultDistribution {
            get { return this.InitialDistribution; }
        }

        [Input]
        public double Gamma {
            get { return this.gamma; }
            set { this.gamma = value; }
        }

        private const double MaxIncreaseFactor = 10.0;
        private const double MinDecreaseFactor = 0.9;
        protected override void DoExecute() {
            using (var bufferProvider = this.BufferProviderFactory.Make()) {
                var y = this.InitialDistribution;
                var yp = bufferProvider.GetCompatibleVector<double>(y);

                // yp holds the derivative at the current point. The buffer rotation carries it
                // between steps, so it is computed only once here.
                this.GeneratorMatrix.MultiplyFromLeft(y, yp);

                var right = bufferProvider.GetCompatibleVector<double>(y);
                var yt = bufferProvider.GetCompatibleVector<double>(y);
                var ypt = bufferProvider.GetCompatibleVector<double>(y);
                this.InnerLinearEquationSolver.RightVector = right;
                var equationMatrix = Matrices.LinearCombination(this.GeneratorMatrix.Rows, this.GeneratorMatrix.Columns, new[] { Matrices.WithWeight(Matrices.Identity<double>(this.GeneratorMatrix.Rows), 1.0), Matrices.WithWeight(this.GeneratorMatrix, 1.0) });
                this.InnerLinearEquationSolver.Matrix = equationMatrix;

                var τ = this.Time;
                // The first step is the reciprocal of the largest diagonal magnitude, and a zero
                // or positive diagonal throws there.
                var h = 1.0 / MarkovianUtil.CalculateAlpha(this.GeneratorMatrix);
                // This is the error constant of the method, about 0.0404 for the default gamma.
                var ccoef = Math.Abs((-3.0 * this.gamma * this.gamma + 4.0 * this.gamma - 2.0) / (12.0 * (2.0 - this.gamma)));
                var errorSum = 0.0;
                while (τ > Double.Epsilon) {
                    var lastStepFailed = false;
                    h = Math.Min(h, τ);

                    while (true) {
                        // Stage one solves with weights 2 and -γh for right = 2y + γh·yp into yt,
                        // starting from y as the guess.
                        y.Scale(2, right);
                        right.Add(yp, this.gamma * h);
                        Vectors.Set(yt, y);
                        this.InnerLinearEquationSolver.InitialGuess = yt;

                        equationMatrix.Terms[0].Weight = 2;
                        equationMatrix.Terms[1].Weight = -this.gamma * h;
                        this.InnerLinearEquationSolver.Execute();
                        this.CancellationToken.ThrowIfCancellationRequested();

                        // Stage two forms right = yt/γ - ((1-γ)²/γ) y and solves with weights 2-γ
                        // and (γ-1)h into ypt, seeded with the stage-one value.
                        y.Scale(-(1 - this.gamma) * (1 - this.gamma) / this.gamma, right);
                        right.Add(yt, 1 / this.gamma);
                        Vectors.Set(ypt, yt);
                        this.InnerLinearEquationSolver.InitialGuess = ypt;

                        equationMatrix.Terms[0].Weight = 2 - this.gamma;
                        equationMatrix.Terms[1].Weight = (this.gamma - 1) * h;
                        this.InnerLinearEquationSolver.Execute();
                        this.CancellationToken.ThrowIfCancellationRequested();

                        // Combines the derivatives at the start, the γ point and the end into the
                        // error term. yt is then reused for the end derivative, since the stage
                        // value is no longer needed.
                        yp.Scale(-1 / this.gamma, right);
                        this.GeneratorMatrix.AccumulateMultiplyFromLeft(yt, right, 1.0 / (this.gamma * (1 - this.gamma)));
                        this.GeneratorMatrix.MultiplyFromLeft(ypt, yt);
                        right.Add(yt, -1 / (1 - this.gamma));

                        var error = right.L1Norm() * 2 * ccoef * h;
                        // The remaining error budget is shared over the remaining time. For
                        // example, Tolerance 1e-6, errorSum 0, τ 10 and h 0.5 allow 5e-8.
                        var desired = (this.Tolerance - errorSum) / τ * h;
                        if (error < desired) {
                            τ -= h;
                            this.ProgressReporter.ReportMessage(ReportMessageLevel.Common, "Successful step {0} with error {1}",  h, error);
                            if (!lastStepFailed) {
                                // Growth follows the cube root of desired/error, capped at 10, so
                                // a ratio of 8 doubles h. No growth follows a step that needed
                                // retries.
                                h *= Math.Min(MaxIncreaseFactor, Math.Pow(desired / error, 1.0 / 3.0));
                            }

                            errorSum += error;
                            break;
                        } else {
                            this.ProgressReporter.ReportMessage(ReportMessageLevel.Common, "Failed step {0} with error {1}", h, error);
                            lastStepFailed = true;
                            // The shrink factor is at most 0.9 even when the ratio is close to
                            // one.
                            h *= Math.Min(MinDecreaseFactor, Math.Pow(desired / error, 1.0 / 3.0));
                            this.CancellationToken.ThrowIfCancellationRequested();
                        }
                    }

                    // Rotates the buffers so the accepted result (in ypt) and its derivative (in
                    // yt) become the new y and yp.
                    var x = ypt;
                    ypt = y;
                    y = x;

                    var xp = yt;
                    yt = yp;
                    yp = xp;
                }

                // After an odd number of steps y is a work buffer, so its contents are copied
                // back.
                if (!ReferenceEquals(y, this.ResultDistribution)) {
                    Vectors.Set(this.ResultDistribution, y);
                }
            }
        }
    }
}
