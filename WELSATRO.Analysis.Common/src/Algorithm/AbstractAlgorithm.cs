/*
 * Runs a subclass's work between progress-reporter calls and times it. Execute resets the
 * stopwatch, calls Start on the reporter, then runs DoExecute with the stopwatch running. It then
 * reports completion, cancellation or failure with the elapsed milliseconds and rethrows any
 * exception. ProgressReporter is used without a null check, so it must be set before Execute is
 * called.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace WELSATRO.Analysis.Common.Algorithm
{
    public abstract class AbstractAlgorithm : IAlgorithm
    {
        /// <summary>
        /// Exposed to subclasses through Stopwatch so iterative solvers can read elapsed time while
        /// DoExecute runs.
        /// </summary>
        readonly Stopwatch stopwatch = new Stopwatch();
        CancellationToken cancellationToken = CancellationToken.None;

        protected abstract void DoExecute();

        protected Stopwatch Stopwatch { get { return stopwatch; } }

        public IProgressReporter ProgressReporter { get; set; }

        public CancellationToken CancellationToken { get { return cancellationToken; } set { cancellationToken = value; } }

        public void Execute()
        {
            Stopwatch.Reset();

            ProgressReporter.Start();
            try
            {
                Stopwatch.Start();
                try
                {
                    DoExecute();
                }
                finally
                {
                    // Stopping in finally freezes the elapsed time before either catch block
                    // reports it.
                    Stopwatch.Stop();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported on its own, with no error message, and the exception
                // still reaches the caller.
                ProgressReporter.ReportCancellation(Stopwatch.ElapsedMilliseconds);
                throw;
            }
            catch (Exception ex)
            {
                // A failure writes the exception message at Error level first, then the failure
                // line.
                ProgressReporter.ReportMessage(ReportMessageLevel.Error, "{0}", ex.Message);
                ProgressReporter.ReportFailure(Stopwatch.ElapsedMilliseconds);
                throw;
            }

            ProgressReporter.ReportCompletion(Stopwatch.ElapsedMilliseconds);
        }
    }
}
