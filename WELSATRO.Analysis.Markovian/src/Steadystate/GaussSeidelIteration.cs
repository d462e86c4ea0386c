/*
 * Runs relaxed Gauss–Seidel sweeps in place on InitialGuess until CheckCompletionAndReport accepts
 * the L1 norm of one sweep's change. Entry i uses column i of the off-diagonal part, so the system
 * solved is x A = b with x as a row vector. Entries updated earlier in a sweep are already used by
 * later ones.
 */
using System;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Markovian.Steadystate {
    public class GaussSeidelIteration : AbstractIterativeSolver, IRelaxedLinearEquationSolver<double> {
        public IMatrix<double> Matrix { get; set; }

        public IVector<double> RightVector { get; set; }

        public IVector<double> InitialGuess { get; set; }

        public IVector<double> ResultVector {
            get { return this.InitialGuess; }
        }

        public double Relaxation { get; set; }

        public GaussSeidelIteration() {
            this.Relaxation = 1.0;
        }

        protected override void DoExecute() {
            base.DoExecute();
            var diagonal = this.Matrix.GetDiagonal();
            var offDiagonal = this.Matrix.GetPartial(PartialMask.OffDiagonal);

            long iteration = 0;
            while (true) {
                var residualNorm = 0.0;
                for (long i = 0; i < this.ResultVector.Length; i++) {
                    var residual = this.ResultVector[i];
                    var scalarProduct = offDiagonal.ScalarProductWithColumn(i, this.ResultVector);
                    // Every diagonal entry must be nonzero, and the local named residual holds the
                    // old entry. For example, with Relaxation 1.5, b 0, product 2, diagonal -4 and
                    // old value 0.3, the result is 1.5·0.5 - 0.5·0.3 = 0.6. Relaxation 1 gives
                    // plain Gauss–Seidel.
                    var value = this.Relaxation * (this.RightVector[i] - scalarProduct) / diagonal[i] + (1 - this.Relaxation) * residual;
                    residualNorm += Math.Abs(value - residual);
                    this.ResultVector[i] = value;
                }

                if (this.CheckCompletionAndReport(residualNorm, ++iteration)) {
                    break;
                }
            }
        }
    }
}
