/*
 * Writes progress lines to a caller-owned TextWriter in the same layout as the StringBuilder-based
 * reporter. The writer is never flushed or disposed here, so the owner must do both. GetNew shares
 * the writer with children, which then add their lines to the same output. Levels below LogLevel
 * are dropped.
 */
using System;
using System.IO;

namespace WELSATRO.Analysis.Common.Algorithm
{
    public class TextWriterProgressReporter : IProgressReporter
    {
        readonly TextWriter writer;

        public TextWriterProgressReporter(TextWriter writer, string name = "Algorithm", ReportMessageLevel logLevel = ReportMessageLevel.Info)
        {
            this.writer = writer;
            Name = name;
            this.LogLevel = logLevel;
        }

        #region IProgressReporter Members

        public ReportMessageLevel LogLevel { get; set; }
        public string Name { get; private set; }

        public void Start()
        {
            writer.WriteLine("{0} STARTED", Name);
        }

        public void ReportPercentage(double percentage)
        {
            // Truncates like the StringBuilder reporter: 0.999 prints 99%.
            writer.WriteLine("{0} Progress: {1}%", Name, (int)(percentage * 100));
        }

        public void ReportMessage(ReportMessageLevel level, string formatString, params object[] formatParams)
        {
            if (level < LogLevel)
            {
                return;
            }

            string s = string.Format(formatString, formatParams);

            // Whitespace-only messages become an empty line.
            if (!string.IsNullOrWhiteSpace(s))
            {
                writer.WriteLine("{0}\t{1}", level, s);
            }
            else
            {
                writer.WriteLine();
            }
        }

        public void ReportFailure(long elapsedMilliseconds)
        {
            writer.WriteLine("{0} FAILED {1,8}", Name, elapsedMilliseconds);
            // A blank line follows each end line to separate runs.
            writer.WriteLine();
        }

        public void ReportCancellation(long elapsedMilliseconds)
        {
            writer.WriteLine("{0} CANCELLED {1,8}", Name, elapsedMilliseconds);
            writer.WriteLine();
        }

        public void ReportCompletion(long elapsedMilliseconds)
        {
            writer.WriteLine("{0} DONE {1,8}", Name, elapsedMilliseconds);
            writer.WriteLine();
        }

        public IProgressReporter GetNew(string name, ReportMessageLevel? logLevel = null)
        {
            // A null logLevel inherits this reporter's current level.
            return new TextWriterProgressReporter(writer, name, logLevel ?? LogLevel);
        }
        #endregion
    }
}
