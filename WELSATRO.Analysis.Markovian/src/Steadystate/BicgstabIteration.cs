/*
 * Solves a linear system A x = b with the BiCGSTAB method and writes the solution over
 * InitialGuess, which also serves as ResultVector. Six work vectors come from a buffer provider
 * that is disposed when DoExecute ends. Each pass forms a search direction, an intermediate
 * residual s, a stabilizing factor omega and the next residual. It throws BreakdownException when
 * a denominator falls below double.Epsilon. CheckCompletionAndReport judges completion from the L1
 * norm of the step added to the solution.
 */
using System;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Markovian.Exceptions;

namespace WELSATRO.Analysis.Markovian.Steadystate {
    public class BicgstabIteration : AbstractIterativeSolver, ILinearEquationSolver<double> {
        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        public IMatrix<double> Matrix { get; set; }

        [Optional]
        public IVector<double> RightVector { get; set; }

        public IVector<double> InitialGuess { get; set; }

        public IVector<double> ResultVector {
            get { return this.InitialGuess; }
        }

        protected override void DoExecute() {
            base.DoExecute();

            using (var bufferProvider = this.BufferProviderFactory.Make()) {
                var r = bufferProvider.GetCompatibleVector<double>(this.InitialGuess);
                var rHat = bufferProvider.GetCompatibleVector<double>(this.InitialGuess);
                var v = bufferProvider.GetCompatibleVector<double>(this.InitialGuess);
                var p = bufferProvider.GetCompatibleVector<double>(this.InitialGuess);
                var s = bufferProvider.GetCompatibleVector<double>(this.InitialGuess);
                var t = bufferProvider.GetCompatibleVector<double>(this.InitialGuess);

                // RightVector is optional, and when it is null nothing is copied into r before A
                // x0 is subtracted.
                if (this.RightVector != null) {
                    Vectors.Set(r, this.RightVector);
                }

                // Initial residual r = b - A x0; rHat keeps it as the fixed shadow
                // residual.
                this.Matrix.AccumulateMultiplyFromLeft(this.InitialGuess, r, -1.0);

                // Without a Tolerance the bound is Double.Epsilon, the smallest positive double,
                // so only a residual of exactly zero counts as converged.
                double tolerance = this.Tolerance ?? Double.Epsilon;
                double normR = r.L1Norm();
                if (normR <= tolerance) {
                    this.ProgressReporter.ReportMessage(ReportMessageLevel.Diagnostic, "skipping iteration with residual L1-norm={0:0.000E+00}", normR);
                    return;
                }

                Vectors.Set(rHat, r);
                var alpha = 1.0;
                var omega = 1.0;
                var rho2 = 1.0;

                long iteration = 0;
                while (true) {
                    var rho1 = rHat.ScalarProduct(r);
                    // rho2 is 1.0 on the first pass and afterwards holds the rho1 of the previous
                    // pass, so this check guards the division in beta.
                    if (Math.Abs(rho2) < double.Epsilon) {
                        throw new BreakdownException("current residual is orthogonal to the initial residual", iteration + 1);
                    }

                    // On the first pass alpha, omega and rho2 are all 1.0, so beta equals rho1.
                    var beta = (rho1 / rho2) * (alpha / omega);
                    // Search direction p = r + beta (p - omega v), with v = A p.
                    r.Add(p, p, beta);
                    p.Add(v, -beta * omega);
                    this.Matrix.MultiplyFromLeft(p, v);
                    alpha = rho1 / rHat.ScalarProduct(v);
                    r.Add(v, s, -alpha);

                    var normS = s.L1Norm();
                    // When s has vanished, the half step x + alpha p already solves the system, so
                    // the omega correction is skipped.
                    if (normS <= tolerance) {
                        this.ResultVector.Add(p, alpha);
                        this.ProgressReporter.ReportMessage(ReportMessageLevel.Diagnostic, "iteration {0} early return with vanishing s (L1-norm={1:0.000E+00})", iteration + 1, normS);
                        return;
                    }

                    this.Matrix.MultiplyFromLeft(s, t);
                    var tt = t.ScalarProduct(t);
                    if (Math.Abs(tt) < double.Epsilon) {
                        throw new BreakdownException("t has vanished", iteration + 1);
                    }

                    omega = t.ScalarProduct(s) / tt;
                    if (Math.Abs(omega) < double.Epsilon) {
                        throw new BreakdownException("omega is zero", iteration + 1);
                    }

                    // Adds alpha p + omega s to the solution in one loop. The sum of |d| measures
                    // the size of this step, not the norm of the residual.
                    var residual = 0.0;
                    for (long i = 0; i < this.ResultVector.Length; i++) {
                        var d = alpha * p[i] + omega * s[i];
                        residual += Math.Abs(d);
                        this.ResultVector[i] += d;
                    }

                    if (this.CheckCompletionAndReport(residual, ++iteration)) {
                        break;
                    }

                    // The next residual r = s - omega t is formed only when iteration continues.
                    s.Add(t, r, -omega);
                    rho2 = rho1;
                }
            }
        }
    }
}
