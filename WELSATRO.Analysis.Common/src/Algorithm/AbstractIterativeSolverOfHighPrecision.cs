/*
 * Carries out the same stop, report and cancel logic as the double-based solver, but for EFloat
 * error estimates from PeterO.Numbers. It also rejects infinite estimates. The double Tolerance is
 * converted to EFloat once and cached behind Tol. Values are narrowed to double only for
 * NotConvergedException and for progress messages.
 */
using System;
using WELSATRO.Analysis.Common.Algorithm.Exceptions;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Algorithm
{
    public class AbstractIterativeSolverOfHighPrecision : AbstractAlgorithm, IIterativeSolver
    {
        const long ReportInterval = 1000;
        long lastReport = -ReportInterval;
        /// <summary>
        /// Filled on the first read of Tol and kept afterwards, even if Tolerance is set to another
        /// value later.
        /// </summary>
        private EFloat tolerance;

        public double? Tolerance { get; set; }

        public long? MaxIterations { get; set; }

        public bool ConvergenceRequired { get; set; }

        protected EFloat Tol
        {
            // Reading Tol while Tolerance is null throws InvalidOperationException from
            // Nullable.Value; CheckCompletionAndReport only reads it after checking HasValue.
            get { return tolerance ?? (tolerance = EFloat.FromDouble(Tolerance.Value)); }
        }

        protected override void DoExecute()
        {
            lastReport = 0;
        }

        protected bool CheckCompletionAndReport(EFloat errorEstimate, long iterationNumber)
        {
            if (errorEstimate.IsNaN())
            {
                throw new ArgumentException("Error estimate is not a number at iteration " + iterationNumber);
            }

            // Unlike the double version, infinity is rejected up front and never reaches the
            // tolerance comparison.
            if (errorEstimate.IsInfinity())
            {
                throw new ArgumentException("Error estimate is infinite at iteration " + iterationNumber);
            }

            bool done = false;
            // CompareTo returns a value of zero or less when the estimate is at or below
            // tolerance; the tolerance test runs before the iteration cap, as in the double
            // version.
            if (Tolerance.HasValue && errorEstimate.CompareTo(Tol) <= 0)
            {
                done = true;
            }
            else if (MaxIterations.HasValue && iterationNumber >= MaxIterations.Value)
            {
                if (ConvergenceRequired && Tolerance.HasValue)
                {
                    throw new NotConvergedException(iterationNumber, errorEstimate.ToDouble(), Tolerance.Value);
                }
                done = true;
            }
            long elapsed = Stopwatch.ElapsedMilliseconds;
            if (done || (elapsed - lastReport) >= ReportInterval)
            {
                ReportProgress(elapsed, errorEstimate.ToDouble(), iterationNumber);
            }

            CancellationToken.ThrowIfCancellationRequested();

            return done;
        }

        void ReportProgress(long elapsed, double errorEstimate, long iterationNumber)
        {
            // Percentage is reported only when the iteration cap is the sole stop rule, for
            // example iteration 50 of 200 gives 0.25.
            if (MaxIterations.HasValue && !Tolerance.HasValue)
            {
                ProgressReporter.ReportPercentage(((double)iterationNumber) / MaxIterations.Value);
            }
            ProgressReporter.ReportMessage(ReportMessageLevel.Info, "iteration {0} errorEstimate={1:0.000E+00}", iterationNumber, errorEstimate);
            lastReport = elapsed;
        }
    }
}
