/*
 * Gives iterative solvers a per-iteration check that decides when to stop, limits progress
 * messages to one per second, and honours cancellation. A subclass calls the base DoExecute to
 * reset the report timer. It then calls CheckCompletionAndReport once per iteration and stops when
 * the call returns true. A run ends on reaching Tolerance or MaxIterations, and it can end with
 * NotConvergedException when ConvergenceRequired is set.
 */
using System;
using WELSATRO.Analysis.Common.Algorithm.Exceptions;

namespace WELSATRO.Analysis.Common.Algorithm
{
    public abstract class AbstractIterativeSolver : AbstractAlgorithm, IIterativeSolver
    {
        const long ReportInterval = 1000;
        /// <summary>
        /// Milliseconds of stopwatch time at the last report; DoExecute sets it to 0, so the first
        /// periodic report comes after one second of run time.
        /// </summary>
        long lastReport = -ReportInterval;

        public double? Tolerance { get; set; }

        public long? MaxIterations { get; set; }

        public bool ConvergenceRequired { get; set; }

        protected override void DoExecute()
        {
            lastReport = 0;
        }

        /// <summary>
        /// Tolerance is tested before the iteration cap, so an estimate within tolerance on the
        /// last allowed iteration still ends normally. Example with Tolerance 1e-6, MaxIterations
        /// 100 and ConvergenceRequired true: an estimate of 1e-3 at iteration 100 throws, and 1e-7
        /// returns true. With no Tolerance, only MaxIterations ends the run and ConvergenceRequired
        /// has no effect.
        /// </summary>
        protected bool CheckCompletionAndReport(double errorEstimate, long iterationNumber)
        {
            if (Double.IsNaN(errorEstimate))
            {
                throw new ArgumentException("Error estimate is not a number at iteration " + iterationNumber);
            }

            bool done = false;
            if (Tolerance.HasValue && errorEstimate <= Tolerance.Value)
            {
                done = true;
            }
            else if (MaxIterations.HasValue && iterationNumber >= MaxIterations.Value)
            {
                if (ConvergenceRequired && Tolerance.HasValue)
                {
                    throw new NotConvergedException(iterationNumber, errorEstimate, Tolerance.Value);
                }
                done = true;
            }

            long elapsed = Stopwatch.ElapsedMilliseconds;
            // The final iteration is always reported, whatever the interval.
            if (done || (elapsed - lastReport) >= ReportInterval)
            {
                ReportProgress(elapsed, errorEstimate, iterationNumber);
            }

            // Cancellation is checked after reporting, so the latest progress line is written
            // before OperationCanceledException.
            CancellationToken.ThrowIfCancellationRequested();

            return done;
        }

        void ReportProgress(long elapsed, double errorEstimate, long iterationNumber)
        {
            // A percentage is only meaningful when the cap alone ends the run; for example,
            // iteration 250 of MaxIterations 1000 reports 0.25.
            if (MaxIterations.HasValue && !Tolerance.HasValue)
            {
                ProgressReporter.ReportPercentage(((double)iterationNumber) / MaxIterations.Value);
            }
            ProgressReporter.ReportMessage(ReportMessageLevel.Info, "iteration {0} errorEstimate={1:0.000E+00}", iterationNumber, errorEstimate);
            lastReport = elapsed;
        }
    }
}
