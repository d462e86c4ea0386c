/*
 * Wraps the net-based reward calculation with two front ends: loading the model from a file path
 * or from PNML text, and running under a chosen logging method. The logged overloads go through
 * RunLogged, which builds the progress reporter, an optional log writer and, for a benchmark, an
 * observer, and then calls back into the path-based or net-based overload. The configuration check
 * and the model load both come before the net overload, and any exception they raise becomes a
 * result that holds only its message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.PetriNet.Pnml;
using WELSATRO.Analysis.SimpleWorkflowRunner.Observer;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.API
{
    /// <summary>
    /// The entry points that check the configuration, load the net from a file or from PNML text
    /// and then run the net overload. A configuration that Check refuses or a net that can't be
    /// loaded gives a result with only the error message.
    /// </summary>
    public partial class RewardWorkflow
    {
        public WorkflowResult CalculateRewards(string fileName,
                                               List<RewardOptions> rewardOptions,
                                               IAnalysisConfiguration configuration,
                                               long timeoutInMilliseconds = default,
                                               IProgressReporter progressReporter = null,
                                               IWorkflowObserver observer = null)
        {
            PetriNetBase.PetriNet net;
            try
            {
                // The check runs before the load, so a refused configuration is reported even when
                // the file would also fail to load.
                configuration.Check(rewardOptions);
                net = PetriNetHelper.LoadPetriNetFromFile(fileName);
            }
            catch (Exception e)
            {
                // Only the message is kept; the stack trace and inner exceptions are dropped and
                // no analysis results are set.
                return new WorkflowResult { ErrorMessage = e.Message };
            }

            return CalculateRewards(net, rewardOptions, configuration, timeoutInMilliseconds, progressReporter, observer);
        }

        /// <summary>
        /// A log file is written next to the model, with the extension .log.
        /// </summary>
        public WorkflowResult CalculateRewards(string fileName,
                                               List<RewardOptions> rewardOptions,
                                               IAnalysisConfiguration configuration,
                                               long timeoutInMilliseconds = default,
                                               LoggingMethod loggingMethod = LoggingMethod.None,
                                               ReportMessageLevel loggingLevel = ReportMessageLevel.Info,
                                               bool benchmark = false)
        {
            // The log path swaps the model's extension, e.g. models/net.pnml gives models/net.log.
            // The writer is opened in RunLogged before the callback runs the check and load, so a
            // refused configuration still leaves a log file behind.
            return RunLogged(Path.ChangeExtension(fileName, ".log"), loggingMethod, loggingLevel, benchmark,
                             (reporter, observer) => CalculateRewards(fileName, rewardOptions, configuration, timeoutInMilliseconds, reporter, observer));
        }

        /// <summary>
        /// A log file is named after the model, in the working directory.
        /// </summary>
        public WorkflowResult CalculateRewards(string pnmlContent,
                                               string modelName,
                                               List<RewardOptions> rewardOptions,
                                               IAnalysisConfiguration configuration,
                                               long timeoutInMilliseconds = default,
                                               LoggingMethod loggingMethod = LoggingMethod.None,
                                               ReportMessageLevel loggingLevel = ReportMessageLevel.Info,
                                               bool benchmark = false)
        {
            PetriNetBase.PetriNet net;
            try
            {
                configuration.Check(rewardOptions);
                net = PetriNetHelper.LoadPetriNetFromXml(pnmlContent);
            }
            catch (Exception e)
            {
                return new WorkflowResult { ErrorMessage = e.Message };
            }

            // Here the check and load ran above, so a failure returns before RunLogged and no log
            // file is opened. The name has no directory, so it resolves against the working
            // directory.
            return RunLogged(modelName + ".log", loggingMethod, loggingLevel, benchmark,
                             (reporter, observer) => CalculateRewards(net, rewardOptions, configuration, timeoutInMilliseconds, reporter, observer));
        }

        /// <summary>
        /// Runs with the progress reporter the logging method asks for and, for a benchmark, a
        /// detailed observer whose measurements are logged after the run.
        /// </summary>
        private static WorkflowResult RunLogged(string logFileName,
                                                LoggingMethod loggingMethod,
                                                ReportMessageLevel loggingLevel,
                                                bool benchmark,
                                                Func<IProgressReporter, IWorkflowObserver, WorkflowResult> run)
        {
            // The observer exists only for a benchmark; otherwise null goes to the run and the
            // measurement block below is skipped.
            var observer = benchmark ? new DetailedWorkflowObserver() : null;
            // A using block accepts a null resource, so with no file logging there is nothing to
            // dispose.
            using (var log = loggingMethod == LoggingMethod.File ? new StreamWriter(logFileName) : null)
            {
                // Console wins over File; any other method gets a reporter that is given no
                // writer.
                IProgressReporter reporter = loggingMethod == LoggingMethod.Console ? new ConsoleProgressReporter("Analysis", loggingLevel)
                                           : log != null ? new TextWriterProgressReporter(log, "Analysis", loggingLevel)
                                           : (IProgressReporter)new NullProgressReporter("Analysis");

                // The run gets the same reporter that the benchmark lines are written to
                // afterwards.
                var result = run(reporter, observer);

                if (observer != null)
                {
                    reporter.ReportMessage(ReportMessageLevel.Info, "Benchmark: {0} ms, {1} states, peak memory {2} bytes, {3} logical processors at {4} MHz, {5} bytes of physical memory",
                                           observer.ExecutionTimeInMilliseconds, observer.StateSpaceSize, observer.MemoryPeak,
                                           observer.NumberOfLogicalProcessors, observer.MaximumClockSpeedInMegahertz, observer.TotalMemoryInBytes);
                    // Only events with an EventPair are listed, because the duration needs both
                    // ends.
                    foreach (var algorithm in observer.TopLevelAlgorithmEvents.Where(a => a.EventPair != null))
                    {
                        // The duration is the paired event's time minus the start time, e.g. 1500
                        // − 200 gives 1300 ms.
                        reporter.ReportMessage(ReportMessageLevel.Info, "Benchmark: {0} {1} ms", algorithm.Name,
                                               algorithm.EventPair.TimeOfEventInMilliseconds - algorithm.TimeOfEventInMilliseconds);
                    }
                }

                // Returning inside the using block disposes the writer only after the run and the
                // benchmark lines are written.
                return result;
            }
        }
    }
}
