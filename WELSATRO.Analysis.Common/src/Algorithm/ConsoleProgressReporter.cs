/*
 * Writes progress lines to standard output, each starting with the reporter's name. Messages below
 * LogLevel are dropped, and GetNew creates a child with a new name that keeps this reporter's
 * level unless one is given.
 */
using System;

namespace WELSATRO.Analysis.Common.Algorithm
{
    public class ConsoleProgressReporter : IProgressReporter
    {
        readonly string name;

        public string Name { get { return name; } }

        public ReportMessageLevel LogLevel { get; set; }

        /// <summary>
        /// Defaults to the name "Algorithm" at Info level.
        /// </summary>
        public ConsoleProgressReporter()
            : this("Algorithm", ReportMessageLevel.Info)
        {
        }

        public ConsoleProgressReporter(string name, ReportMessageLevel logLevel = ReportMessageLevel.Info)
        {
            this.name = name;
            this.LogLevel = logLevel;
        }

        #region IProgressReporter Members

        public void Start()
        {
            Console.WriteLine("{0} STARTED", name);
        }

        public void ReportPercentage(double percentage)
        {
            // The format "{1,4:0%}" multiplies by 100 and right-aligns the result in four
            // characters, so 0.25 prints " 25%".
            Console.WriteLine("{0} {1,4:0%} complete", name, percentage);
        }

        public void ReportMessage(ReportMessageLevel level, string formatString, params object[] formatParams)
        {
            // Compares the enum's underlying values; a message passes when its level is at or
            // above LogLevel.
            if (level >= LogLevel)
            {
                var s = string.Format(formatString, formatParams);

                Console.WriteLine("{0} {1}: {2}", name, level, s);
            }
        }

        public void ReportFailure(long elapsedMilliseconds)
        {
            // Elapsed milliseconds are right-aligned in eight characters so end lines line up.
            Console.WriteLine("{0} {1,8} FAILED", name, elapsedMilliseconds);
        }

        public void ReportCancellation(long elapsedMilliseconds)
        {
            Console.WriteLine("{0} {1,8} CANCELLED", name, elapsedMilliseconds);
        }

        public void ReportCompletion(long elapsedMilliseconds)
        {
            Console.WriteLine("{0} {1,8} DONE", name, elapsedMilliseconds);
        }

        public IProgressReporter GetNew(string name, ReportMessageLevel? logLevel)
        {
            // A null logLevel makes the child inherit this reporter's current LogLevel.
            return new ConsoleProgressReporter(name, logLevel ?? LogLevel);
        }
        #endregion
    }
}
