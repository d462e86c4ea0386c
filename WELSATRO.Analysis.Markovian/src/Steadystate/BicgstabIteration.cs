using System;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Markovian.Exceptions;

namespace WELSATRO.Analysis.Markovian.Steadystate {
    /// <summary>
    /// BiCGSTAB solver for Ax = b, improving InitialGuess in place. A missing right vector is
    /// treated as zero. It stops on convergence, a vanishing intermediate residual or a breakdown.
    /// </summary>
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
                var vector1 = bufferProvider.GetCompatibleVector<double>(this.InitialGuess);
                var vector2 = bufferProvider.GetCompatibleVector<double>(this.InitialGuess);
                var vector3 = bufferProvider.GetCompatibleVector<double>(this.InitialGuess);
                var vector4 = bufferProvider.GetCompatibleVector<double>(this.InitialGuess);
                var vector5 = bufferProvider.GetCompatibleVector<double>(this.InitialGuess);
                var vector6 = bufferProvider.GetCompatibleVector<double>(this.InitialGuess);

                if (this.RightVector != null) {
                    Vectors.Set(vector1, this.RightVector);
                }

                // Initial residual r = b - A x0 in vector1; vector2 keeps it as the fixed shadow
                // residual.
                this.Matrix.AccumulateMultiplyFromLeft(this.InitialGuess, vector1, -1.0);

                double tolerance = this.Tolerance ?? Double.Epsilon;
                double normR = vector1.L1Norm();
                if (normR <= tolerance) {
                    this.ProgressReporter.ReportMessage(ReportMessageLevel.Diagnostic, "skipping iteration with residual L1-norm={0:0.000E+00}", normR);
                    return;
                }

                Vectors.Set(vector2, vector1);
                var alpha = 1.0;
                var omega = 1.0;
                var rho2 = 1.0;

                long iteration = 0;
                while (true) {
                    var rho1 = vector2.ScalarProduct(vector1);
                    // rho2 becomes the previous rho1, so a zero rho1 is only caught on the
                    // following pass.
                    if (Math.Abs(rho2) < double.Epsilon) {
                        throw new BreakdownException("current residual is orthogonal to the initial residual", iteration + 1);
                    }

                    var beta = (rho1 / rho2) * (alpha / omega);
                    // Search direction p = r + beta (p - omega v), with vector3 holding v = A p.
                    vector1.Add(vector4, vector4, beta);
                    vector4.Add(vector3, -beta * omega);
                    this.Matrix.MultiplyFromLeft(vector4, vector3);
                    alpha = rho1 / vector2.ScalarProduct(vector3);
                    vector1.Add(vector3, vector5, -alpha);

                    // When s is already within tolerance the half step alone solves the system,
                    // and the stabilizing half is skipped.
                    var normS = vector5.L1Norm();
                    if (normS <= tolerance) {
                        this.ResultVector.Add(vector4, alpha);
                        this.ProgressReporter.ReportMessage(ReportMessageLevel.Diagnostic, "iteration {0} early return with vanishing s (L1-norm={1:0.000E+00})", iteration + 1, normS);
                        return;
                    }

                    this.Matrix.MultiplyFromLeft(vector5, vector6);
                    var tt = vector6.ScalarProduct(vector6);
                    if (Math.Abs(tt) < double.Epsilon) {
                        throw new BreakdownException("t has vanished", iteration + 1);
                    }

                    omega = vector6.ScalarProduct(vector5) / tt;
                    if (Math.Abs(omega) < double.Epsilon) {
                        throw new BreakdownException("omega is zero", iteration + 1);
                    }

                    var residual = 0.0;
                    for (long i = 0; i < this.ResultVector.Length; i++) {
                        // The L1 norm of the update, not of the true residual, is what is passed
                        // to the completion check.
                        var d = alpha * vector4[i] + omega * vector5[i];
                        residual += Math.Abs(d);
                        this.ResultVector[i] += d;
                    }

                    if (this.CheckCompletionAndReport(residual, ++iteration)) {
                        break;
                    }

                    // New residual r = s - omega t.
                    vector5.Add(vector6, vector1, -omega);
                    rho2 = rho1;
                }
            }
        }
    }
}
