/*
 * Wraps a reporter so that an OutOfMemoryException thrown from any of its calls is caught instead
 * of propagated. After the first such exception, the wrapped reporter is moved to Limited, and
 * every later call goes to a do-nothing reporter named "LIMITED". The algorithm therefore keeps
 * running with reporting switched off. The extension method offers the same wrapping as a call on
 * any reporter.
 */
using System;

namespace WELSATRO.Analysis.Common.Algorithm
{
    public class MemoryLimitedProgressReporter : IProgressReporter
    {
        /// <summary>
        /// Null until Limit runs; it then holds the reporter that ran out of memory, so output
        /// collected before that point can still be reached.
        /// </summary>
        public IProgressReporter Limited { get; private set; }
        /// <summary>
        /// Not readonly because Limit swaps in the do-nothing reporter.
        /// </summary>
        IProgressReporter toLimit;

        public MemoryLimitedProgressReporter(IProgressReporter toLimit)
        {
            this.toLimit = toLimit;
        }

        void Limit()
        {
            Limited = toLimit;
            toLimit = new NullProgressReporter("LIMITED");
        }

        #region IProgressReporter Members

        /// <summary>
        /// Follows the current target, so after limiting it returns "LIMITED".
        /// </summary>
        public string Name { get { return toLimit.Name; } }

        public void Start()
        {
            try
            {
                toLimit.Start();
            }
            catch (OutOfMemoryException)
            {
                // The call that triggered the exception is lost, and all later calls are silent.
                Limit();
            }
        }

        public void ReportPercentage(double percentage)
        {
            try
            {
                toLimit.ReportPercentage(percentage);
            }
            catch (OutOfMemoryException)
            {
                Limit();
            }
        }

        public void ReportMessage(ReportMessageLevel level, string formatString, params object[] formatParams)
        {
            try
            {
                toLimit.ReportMessage(level, formatString, formatParams);
            }
            catch (OutOfMemoryException)
            {
                Limit();
            }
        }

        public void ReportFailure(long elapsedMilliseconds)
        {
            try
            {
                toLimit.ReportFailure(elapsedMilliseconds);
            }
            catch (OutOfMemoryException)
            {
                Limit();
            }
        }

        public void ReportCancellation(long elapsedMilliseconds)
        {
            try
            {
                toLimit.ReportCancellation(elapsedMilliseconds);
            }
            catch (OutOfMemoryException)
            {
                Limit();
            }
        }

        public void ReportCompletion(long elapsedMilliseconds)
        {
            try
            {
                toLimit.ReportCompletion(elapsedMilliseconds);
            }
            catch (OutOfMemoryException)
            {
                Limit();
            }
        }

        public IProgressReporter GetNew(string name, ReportMessageLevel? logLevel = null)
        {
            // The child wraps a child of the current target, so after limiting new children are
            // do-nothing reporters too.
            return new MemoryLimitedProgressReporter(toLimit.GetNew(name, logLevel));
        }
        #endregion
    }

    public static class MemoryLimitedProgressReporterExtension
    {
        public static MemoryLimitedProgressReporter Limit(this IProgressReporter toLimit)
        {
            return new MemoryLimitedProgressReporter(toLimit);
        }
    }
}
