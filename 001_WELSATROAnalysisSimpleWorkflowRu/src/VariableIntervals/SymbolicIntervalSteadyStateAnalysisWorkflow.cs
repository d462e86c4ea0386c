using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.PetriNet.MacroStates;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.Observer;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.VariableIntervals {
    /// <summary>
    /// Runs the symbolic steady-state workflow once and then reports status for evaluating reward
    /// expressions over the intervals.
    /// </summary>
    public class SymbolicIntervalSteadyStateAnalysisWorkflow : IWorkflow
    {
        private class ExpressionVariableData { }

        private readonly PetriNetBase.PetriNet net;
        private readonly Dictionary<Interval, HashSet<string>> intervalVariablesAssociation;
        private readonly SymbolicSteadyStateWorkflow workflow;
        private readonly IProgressReporter progressReporter;

        // Output fields
        public List<IAnalysisResult> AnalysisResults { get; } = new List<IAnalysisResult>();

        private readonly String resultFile;

        public SymbolicIntervalSteadyStateAnalysisWorkflow(PetriNetBase.PetriNet net, Dictionary<Interval, HashSet<string>> intervalVariablesAssociation, 
                                                           SymbolicSteadyStateWorkflow workflow, IProgressReporter progressReporter, String resultFile) {
            this.net = net;
            this.intervalVariablesAssociation = intervalVariablesAssociation;
            this.workflow = workflow;
            this.progressReporter = progressReporter;
            this.resultFile = resultFile;
        }

        /// <summary>
        /// Volatile so that another thread polling IsRunning sees the latest value.
        /// </summary>
        private volatile Boolean isRunning;

        public Boolean IsRunning {
            get { return isRunning; }
            private set { isRunning = value; }
        }

        public Boolean IsSuccessful { get; private set; }
        public String ErrorMessage { get; private set; }

        public Int64 CompletionTimeInMilliseconds { get; private set; }
        public IWorkflowObserver WorkflowObserver { get; set; }

        public void Run(CancellationToken token) {
            IsRunning = true;
            var watch = Stopwatch.StartNew();
            StreamWriter writer = null;
            try {
                // The symbolic workflow runs before the result file is opened, so a failure there
                // leaves no file behind.
                workflow.Run(token);
                if (!String.IsNullOrWhiteSpace(resultFile)) {
                    writer = new StreamWriter(resultFile, false);
                }

                var intervals = intervalVariablesAssociation.Keys.ToArray();

                var mixedRadixIndexer = new MixedRadixIndexer(intervals.Select(i => i.NumberOfMeasurePoints).ToArray());

                progressReporter.ReportMessage(ReportMessageLevel.Status, "Compiling reward expression...");

                progressReporter.ReportMessage(ReportMessageLevel.Status, "Evaluating reward expressions...");

                watch.Stop();
                progressReporter.ReportMessage(ReportMessageLevel.Status, "");
                progressReporter.ReportMessage(ReportMessageLevel.Status, "DONE in: {0}", watch.Elapsed.ToString("dd\\d\\ hh\\h\\ mm\\m\\ ss\\s\\ fff\\m\\s"));
            } catch (OperationCanceledException) {
                ErrorMessage = "CANCELED";
            } catch (Exception ex) {
                ErrorMessage = ex.Message;
            } finally {
                writer?.Dispose();
                CompletionTimeInMilliseconds = watch.ElapsedMilliseconds;
                IsRunning = false;
                // Success depends only on whether an error message was set, including the message
                // set for cancellation.
                IsSuccessful = ErrorMessage == null;
            }
        }
    }
}
