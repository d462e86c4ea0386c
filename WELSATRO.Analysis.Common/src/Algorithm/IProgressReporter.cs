namespace WELSATRO.Analysis.Common.Algorithm {

    /// <summary>
    /// The levels run from least to most severe, so a log level works as a minimum threshold.
    /// The names after Error are the other names callers use, each for the level it plays.
    /// </summary>
    public enum ReportMessageLevel {
        Trace,
        Debug,
        Info,
        Warning,
        Error,

        FrequentDiagnostics = Trace,
        Detailed = Debug,
        Details = Debug,
        Diagnostic = Debug,
        Diagnostics = Debug,
        FineInformation = Debug,
        Common = Info,
        Information = Info,
        INFO = Info,
        Metrics = Info,
        Primary = Info,
        Progress = Info,
        Status = Info,
        Summary = Info,
        Failure = Error
    }

    /// <summary>
    /// A run calls Start, then reports progress, then ends with exactly one of failure,
    /// cancellation or completion, passing the elapsed milliseconds.
    /// </summary>
    public interface IProgressReporter {

        string Name { get; }

        void Start();

        void ReportPercentage(double percentage);

        void ReportMessage(ReportMessageLevel level, string formatString = "", params object[] formatParams);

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
