namespace WELSATRO.Analysis.Common.Algorithm {

    /// <summary>
    /// The levels run from least to most severe, so a log level works as a minimum threshold.
    /// </summary>
    public enum ReportMessageLevel {
        Trace,
        Debug,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// A run calls Start, then reports progress, then ends with exactly one of failure,
    /// cancellation or completion, passing the elapsed milliseconds.
    /// </summary>
    public interface IProgressReporter {

        string Name { get; }

        void Start();

        void ReportPercentage(double percentage);

        void ReportMessage(ReportMessageLevel level, string formatString, params object[] formatParams);

        void ReportFailure(long elapsedMilliseconds);

        void ReportCancellation(long elapsedMilliseconds);

        void ReportCompletion(long elapsedMilliseconds);

        /// <summary>
        /// Makes a named child reporter. A null log level leaves the choice of level to the
        /// implementation.
        /// </summary>
        IProgressReporter GetNew(string name, ReportMessageLevel? logLevel = null);
    }
}
