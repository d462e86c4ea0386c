using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Markovian.Exceptions;
using PeterO;
using PeterO.Numbers;
using System;

namespace WELSATRO.Analysis.Markovian.HighPrecision
{
    /// <summary>
    /// Provides an implementation of the biconjugate gradient stabilized method 
    /// using high precision numbers of the PeterO numbers library.
    /// </summary>
    public class BicgstabIterationOfHighPrecision
        : AbstractIterativeSolverOfHighPrecision, ILinearEquationSolver<EFloat>
    {
        #region Inputs

        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        [Input]
        public EContext PrecisionContext { get; set; }

        /// <summary>
        /// Returns or sets the matrix of the system of linear equations to solve.
        /// </summary>
        public IMatrix<EFloat> Matrix { get; set; }

        /// <summary>
        /// Returns or sets the right side vector of the system of linear equations to solve.
        /// </summary>
        /// <remarks>Can be null. In this case a zero vector is assumed.</remarks>
        [Optional]
        public IVector<EFloat> RightVector { get; set; }

        /// <summary>
        /// Returns or sets the initial guess for the iteration.
        /// </summary>
        public IVector<EFloat> InitialGuess { get; set; }

        #endregion
        #region Outputs

        /// <summary>
        /// Returns the result vector after the iteration. 
        /// Equals to the <see cref="InitialGuess"/> mutatable vector.
        /// Attention! The vector differs from the initially given.
        /// </summary>
        public IVector<EFloat> ResultVector { get { return InitialGuess; } }

        #endregion
        #region Algorithm

        /// <summary>
        /// This solver modifies InitialGuess in place. It holds the result afterwards.
        /// </summary>
        protected override void DoExecute()
        {
            base.DoExecute();
            using (var bufferProvider = BufferProviderFactory.Make())
            {
                var r = bufferProvider.GetCompatibleVector<EFloat>(InitialGuess);
                var r0Star = bufferProvider.GetCompatibleVector<EFloat>(InitialGuess);
                var p0 = bufferProvider.GetCompatibleVector<EFloat>(InitialGuess);
                var vn = bufferProvider.GetCompatibleVector<EFloat>(InitialGuess);
                var s = bufferProvider.GetCompatibleVector<EFloat>(InitialGuess);
                var t0 = bufferProvider.GetCompatibleVector<EFloat>(InitialGuess);

                if (RightVector != null)
                {
                    r.Set(RightVector);
                }

                // r becomes the starting residual b - x0 A.
                Matrix.AccumulateMultiplyFromLeft(InitialGuess, r, -1.0);
                EFloat underflowLimit = EFloat.FromDouble(double.Epsilon);
                // With no tolerance given, the smallest positive double is used, so convergence
                // then effectively requires an exact hit.
                EFloat tolerance = this.Tolerance != null ? EFloat.FromDouble(this.Tolerance.Value) : underflowLimit;
                
                EFloat startResidual = r.L1Norm();
                if (startResidual.CompareTo(tolerance) <= 0)
                {
                    ProgressReporter.ReportMessage(ReportMessageLevel.Info, "skipping iteration with residual L1-norm={0:0.000E+00}", startResidual.ToString());
                    // Nothing to do. Was already accomplished by the method calling this solver.
                    // No residual reports. No resultVector normalization.
                    return;
                }

                r0Star.Set(r);

                EFloat rho0 = EFloat.One;
                EFloat alpha0 = EFloat.One;
                EFloat omega0 = EFloat.One;
                long iteration = 0;
                for (; ; )
                {
                    EFloat rhoi = r0Star.ScalarProduct(r);

                    // The check uses the previous rho; in the first pass it is 1 and cannot fail.
                    if (rho0.Abs(PrecisionContext).CompareTo(underflowLimit) < 0)
                    {
                        throw new BreakdownException("current residual is orthogonal to the initial residual", iteration + 1);
                    }

                    EFloat beta = (rhoi.Divide(rho0, PrecisionContext))
                                        .Multiply(alpha0, PrecisionContext)
                                        .Divide(omega0, PrecisionContext);

                    // The step coefficients are reduced to double for these vector updates, so
                    // this precision is lost in p and s.
                    r.Add(p0, p0, beta.ToDouble());

                    p0.Add(vn, omega0.Negate(PrecisionContext)
                                        .Multiply(beta, PrecisionContext)
                                        .ToDouble());

                    Matrix.MultiplyFromLeft(p0, vn);

                    // A zero product r0*·v causes a division by zero here; no guard precedes it.
                    alpha0 = rhoi.Divide(r0Star.ScalarProduct(vn), PrecisionContext);

                    r.Add(vn, s, alpha0.Negate(PrecisionContext).ToDouble());

                    EFloat residual = s.L1Norm();

                    // When s vanishes, the half step x + alpha p is already the solution.
                    if (residual.CompareTo(tolerance) <= 0)
                    {
                        ResultVector.Add(p0, alpha0.ToDouble());
                        ProgressReporter.ReportMessage(ReportMessageLevel.Info, "iteration {0} early return with vanishing s (L1-norm={1:0.000E+00})", iteration + 1, residual.ToString());
                        // no residual reports
                        return;
                    }

                    Matrix.MultiplyFromLeft(s, t0);

                    EFloat t0Norm = t0.ScalarProduct(t0);
                    if (t0Norm.Abs().CompareTo(underflowLimit) < 0)
                    {
                        throw new BreakdownException("t has vanished", iteration + 1);
                    }

                    omega0 = t0.ScalarProduct(s).Divide(t0Norm, PrecisionContext);

                    if (omega0.Abs().CompareTo(underflowLimit) < 0)
                    {
                        throw new BreakdownException("omega is zero", iteration + 1);
                    }

                    EFloat absoluteResidualSum = EFloat.Zero;
                    for (long i = 0; i < ResultVector.Length; ++i)
                    {
                        // The update alpha p + omega s is applied in full precision. The sum of
                        // its absolute values is the measure of change passed to the convergence
                        // check.
                        EFloat summand = alpha0.Multiply(p0[i], PrecisionContext).Add(omega0.Multiply(s[i], PrecisionContext), PrecisionContext);
                        absoluteResidualSum = absoluteResidualSum.Add(summand.Abs(), PrecisionContext);
                        ResultVector[i] = ResultVector[i].Add(summand, PrecisionContext);
                    }

                    if (CheckCompletionAndReport(absoluteResidualSum, ++iteration))
                    {
                        return;
                    }

                    // The new residual is r = s - omega t.
                    s.Add(t0, r, omega0.Negate(PrecisionContext).ToDouble());

                    // rho is carried over so the next beta can use the ratio of successive rho
                    // values.
                    rho0 = rhoi;
                }
            }
        }

        #endregion
    }
}
