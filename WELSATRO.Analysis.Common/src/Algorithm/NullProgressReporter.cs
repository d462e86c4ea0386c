/*
 * Progress reporter whose calls all do nothing. GcBasedMemoryProfiler uses it as a default, and
 * MemoryLimitedProgressReporter uses it as a replacement once memory runs out. It keeps only its
 * name, and GetNew returns another one with the new name, ignoring the level.
 */
namespace WELSATRO.Analysis.Common.Algorithm
{
    public class NullProgressReporter : IProgressReporter
    {
        public NullProgressReporter(string name)
        {
            Name = name;
        }

        #region IProgressReporter Members

        public string Name { get; }

        public void Start()
        {
        }

        public void ReportPercentage(double percentage)
        {
        }

        public void ReportMessage(ReportMessageLevel level, string formatString, params object[] formatParams)
        {
        }

        public void ReportFailure(long elapsedMilliseconds)
        {
        }

        public void ReportCancellation(long elapsedMilliseconds)
        {
        }

        public void ReportCompletion(long elapsedMilliseconds)
        {
        }

        public IProgressReporter GetNew(string name, ReportMessageLevel? logLevel)
        {
            return new NullProgressReporter(name);
        }
        #endregion
    }
}
