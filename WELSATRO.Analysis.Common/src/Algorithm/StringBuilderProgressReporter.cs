/*
 * Appends progress text to a caller-owned StringBuilder. Children from GetNew write to the same
 * builder, so a run and its sub-steps collect into one log. Messages below LogLevel are dropped,
 * and blank messages become empty lines. Each end line (done, failed or cancelled) is followed by
 * a blank line.
 */
using System;
using System.Text;

namespace WELSATRO.Analysis.Common.Algorithm
{
    public class StringBuilderProgressReporter : IProgressReporter
    {
        public ReportMessageLevel LogLevel { get; set; }
        public string Name { get; private set; }

        /// <summary>
        /// Not owned here: it is shared with every child reporter and with the caller, who reads
        /// the text.
        /// </summary>
        readonly StringBuilder strb;

        public StringBuilderProgressReporter(StringBuilder strb,
            string name = "Algorithm", ReportMessageLevel logLevel = ReportMessageLevel.Info)
        {
            this.strb = strb;
            Name = name;
            this.LogLevel = logLevel;
        }

        #region IProgressReporter Members

        public void Start()
        {
            strb.Append(string.Format("{0} STARTED" + Environment.NewLine, Name));
        }

        public void ReportPercentage(double percentage)
        {
            // The cast to int truncates, so 0.999 shows as 99% and 1.0 shows as 100%.
            strb.Append(string.Format("{0} Progress: {1}%" + Environment.NewLine, Name, (int)(percentage * 100)));
        }

        public void ReportMessage(ReportMessageLevel level, string formatString, params object[] formatParams)
        {
            // Filtering happens before formatting, so dropped messages cost no string work.
            if (level < LogLevel)
            {
                return;
            }

            var s = string.Format(formatString, formatParams);

            // A whitespace-only result writes just a line break; GcBasedMemoryProfiler's empty
            // message becomes a blank line this way.
            if (!string.IsNullOrWhiteSpace(s))
            {
                // Message lines carry the level and a tab but not the reporter name, unlike start
                // and end lines.
                strb.Append(string.Format("{0}\t{1}" + Environment.NewLine, level, s));
            }
            else
            {
                strb.Append(Environment.NewLine);
            }
        }

        public void ReportFailure(long elapsedMilliseconds)
        {
            // The second line break leaves a blank line after each run's end line.
            strb.Append(string.Format("{0} FAILED {1,8}" + Environment.NewLine + Environment.NewLine, Name, elapsedMilliseconds));
        }

        public void ReportCancellation(long elapsedMilliseconds)
        {
            strb.Append(string.Format("{0} CANCELLED {1,8}" + Environment.NewLine + Environment.NewLine, Name, elapsedMilliseconds));
        }

        public void ReportCompletion(long elapsedMilliseconds)
        {
            strb.Append(string.Format("{0} DONE {1,8}" + Environment.NewLine + Environment.NewLine, Name, elapsedMilliseconds));
        }

        public IProgressReporter GetNew(string name, ReportMessageLevel? logLevel)
        {
            // The child writes into the same builder, with the given level or this reporter's
            // current one.
            return new StringBuilderProgressReporter(strb, name, logLevel ?? LogLevel);
        }
        #endregion
    }
}
