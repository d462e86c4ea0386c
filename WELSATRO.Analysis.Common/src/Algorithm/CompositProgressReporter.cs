/*
 * Sends every progress call to a fixed list of reporters, in the order given, so one algorithm can
 * log to several sinks at once. GetNew builds a matching composite from each member's own child
 * reporter under the new name.
 */
using System.Collections.Generic;
using System.Linq;

namespace WELSATRO.Analysis.Common.Algorithm
{
    public class CompositProgressReporter : IProgressReporter
    {
        readonly List<IProgressReporter> reporters;

        public CompositProgressReporter(string name, IEnumerable<IProgressReporter> progressReporters)
        {
            Name = name;
            // Copying into a list enumerates the sequence once, here, so later changes to the
            // source do not reach the composite.
            reporters = new List<IProgressReporter>(progressReporters);
        }

        #region IProgressReporter Members

        public string Name { get; }

        public void Start()
        {
            reporters.ForEach(pr => pr.Start());
        }

        public void ReportPercentage(double percentage)
        {
            reporters.ForEach(pr => pr.ReportPercentage(percentage));
        }

        public void ReportMessage(ReportMessageLevel level, string formatString, params object[] formatParams)
        {
            // The same format string and arguments go to each member, and each member applies its
            // own level filter.
            reporters.ForEach(pr => pr.ReportMessage(level, formatString, formatParams));
        }

        public void ReportFailure(long elapsedMilliseconds)
        {
            reporters.ForEach(pr => pr.ReportFailure(elapsedMilliseconds));
        }

        public void ReportCancellation(long elapsedMilliseconds)
        {
            reporters.ForEach(pr => pr.ReportCancellation(elapsedMilliseconds));
        }

        public void ReportCompletion(long elapsedMilliseconds)
        {
            reporters.ForEach(pr => pr.ReportCompletion(elapsedMilliseconds));
        }

        public IProgressReporter GetNew(string name, ReportMessageLevel? logLevel = null)
        {
            // Select is lazy, but the constructor copies the sequence into a list, so every child
            // reporter is created at once and only once.
            return new CompositProgressReporter(name,
                reporters.Select(r => r.GetNew(name, logLevel)));
        }
        #endregion
    }
}
