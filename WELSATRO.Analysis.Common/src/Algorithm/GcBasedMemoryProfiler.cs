/*
 * Records the managed heap size at labelled points. Each point is appended to an in-memory text
 * log and sent to a reporter, together with the change since the previous point.
 */
using System;
using System.Text;

namespace WELSATRO.Analysis.Common.Algorithm
{
    public class GcBasedMemoryProfiler : IMemoryProfiler
    {
        readonly IProgressReporter toReportTo;
        /// <summary>
        /// Starts at 0, so the first dump's change equals the total memory.
        /// </summary>
        long previous;
        readonly StringBuilder stringBuilder = new StringBuilder();

        public GcBasedMemoryProfiler(IProgressReporter toReportTo = null)
        {
            // With no reporter given, messages go to a do-nothing reporter and only MemoryDumps
            // keeps them.
            this.toReportTo = toReportTo ?? new NullProgressReporter("");
        }

        public string MemoryDumps
        {
            get { return stringBuilder.ToString(); }
        }

        public bool IsActive
        {
            get
            {
                return true;
            }
        }

        public void DumpMemory(string label)
        {
            // Passing false means no collection is forced first, so the figure can include garbage
            // that has not yet been collected.
            var memory = GC.GetTotalMemory(false);
            stringBuilder.AppendFormat("{0}:{1} ({2})", label, memory, memory - previous);
            stringBuilder.AppendLine();
            toReportTo.ReportMessage(ReportMessageLevel.Info, "{0}:{1} ({2})", label, memory, memory - previous);
            // The empty message makes the text-based reporters print a blank separator line.
            toReportTo.ReportMessage(ReportMessageLevel.Info, "");
            previous = memory;
        }
    }
}
