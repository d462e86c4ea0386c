/*
 * Runs the symbolic analysis a single time instead of once per point. Each reward expression is
 * compiled to a delegate through a wrapper allocator that records which parameter names fill its
 * double-array argument. For each grid point, the interval values are written into a parameter
 * value map, and every delegate is called with values gathered in its recorded order. The rows
 * follow the same semicolon format as IntervalAnalysisWorkflow. Errors are kept in ErrorMessage,
 * and IsSuccessful is derived from that in the final block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.PetriNet.MacroStates;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.Observer;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers.Compiler;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.VariableIntervals {
    /// <summary>
    /// Runs the symbolic steady-state workflow once, then evaluates its reward expressions at every
    /// grid point of the intervals and writes them to the result file.
    /// </summary>
    public class SymbolicIntervalSteadyStateAnalysisWorkflow : IWorkflow
    {
        /// <summary>
        /// A compiled reward expression and the parameters, in the order of its double slots, that
        /// the allocator gave it.
        /// </summary>
        private class ExpressionVariableData : IVariableAllocator {
            /// <summary>
            /// The wrapped allocator does the actual allocation; the wrapper only records what it
            /// returns.
            /// </summary>
            private readonly IVariableAllocator allocator;

            public ExpressionVariableData(IVariableAllocator allocator) {
                this.allocator = allocator;
            }

            public Func<int[], double[], double> Function { get; set; }

            public String[] Variables { get; private set; }

            /// <summary>
            /// The names returned for the double slots are kept as Variables. Run builds the double
            /// argument array in that order, so slot i receives the value of Variables[i].
            /// </summary>
            public void AllocateVariables(HashSet<string> variables, out string[] allocatedIntegerVariables, out string[] allocatedDoubleVariables) {
                allocator.AllocateVariables(variables, out allocatedIntegerVariables, out allocatedDoubleVariables);
                Variables = allocatedDoubleVariables;
            }
        }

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
        /// The volatile field lets a thread polling IsRunning see the latest value set by the
        /// thread running Run.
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
                // Every reward expression comes from this one run; a failed run is turned into an
                // exception so that its message ends up in ErrorMessage.
                workflow.Run(token);
                if (!workflow.IsSuccessful) {
                    throw new InvalidOperationException(workflow.ErrorMessage);
                }

                // If the path is blank, writer stays null, and every later writer?.WriteLine is
                // skipped.
                if (!String.IsNullOrWhiteSpace(resultFile)) {
                    writer = new StreamWriter(resultFile, false);
                }

                var intervals = intervalVariablesAssociation.Keys.ToArray();

                var mixedRadixIndexer = new MixedRadixIndexer(intervals.Select(i => i.NumberOfMeasurePoints).ToArray());

                progressReporter.ReportMessage(ReportMessageLevel.Status, "Compiling reward expression...");

                var rewardNames = workflow.RewardExpressions.Keys.ToArray();
                var compiledRewards = rewardNames.Select(name => {
                    // Each reward gets its own allocator and wrapper, so each keeps its own order
                    // of variables.
                    var data = new ExpressionVariableData(new PetriNetVariableAllocator(net));
                    data.Function = DotNetExpressionCompiler.CompileToLambda(workflow.RewardExpressions[name], data);
                    return data;
                }).ToArray();

                progressReporter.ReportMessage(ReportMessageLevel.Status, "Evaluating reward expressions...");

                // One row per grid point, as the interval analysis writes them: the interval
                // values, then the rewards.
                writer?.WriteLine(String.Join(";", intervals.Select(i => i.Name).Concat(rewardNames)));

                // Variables that no interval overwrites keep the values from the current
                // configuration, or the defaults when none is set.
                var values = net.CurrentSensitivityConfiguration?.GetValues() ?? net.SensitivityNetParameterCollection.GetDefaultValues();
                var currentCombination = new long[intervals.GetLength(0)];
                for (Int64 productIndex = 0; productIndex < mixedRadixIndexer.ProductIndexCount; productIndex++) {
                    token.ThrowIfCancellationRequested();

                    mixedRadixIndexer.ToMixedIndices(productIndex, currentCombination);
                    // Uses the same formula as the interval analysis: index k gives Math.Min(From
                    // + k * StepSize, To).
                    var point = intervals.Select((interval, i) => Math.Min(interval.From + currentCombination[i] * interval.StepSize, interval.To)).ToArray();
                    for (Int32 combinationIndex = 0; combinationIndex < point.Length; combinationIndex++) {
                        foreach (var variable in intervalVariablesAssociation[intervals[combinationIndex]]) {
                            values[variable] = point[combinationIndex];
                        }
                    }

                    // This is a lazy sequence that is evaluated only inside the String.Join below.
                    // When writer is null, ?. skips evaluating the argument, so no reward is
                    // computed at all. The integer argument is passed as null.
                    var rewards = compiledRewards.Select(r => r.Function(null, r.Variables.Select(v => values[v]).ToArray()));
                    writer?.WriteLine(String.Join(";", point.Concat(rewards).Select(v => v.ToString(CultureInfo.InvariantCulture))));
                }

                watch.Stop();
                progressReporter.ReportMessage(ReportMessageLevel.Status, "");
                progressReporter.ReportMessage(ReportMessageLevel.Status, "DONE in: {0}", watch.Elapsed.ToString("dd\\d\\ hh\\h\\ mm\\m\\ ss\\s\\ fff\\m\\s"));
            } catch (OperationCanceledException) {
                // Cancellation is recorded as "CANCELED"; the final block then sets the completion
                // time and the flags for every outcome.
                ErrorMessage = "CANCELED";
            } catch (Exception ex) {
                ErrorMessage = ex.Message;
            } finally {
                writer?.Dispose();
                CompletionTimeInMilliseconds = watch.ElapsedMilliseconds;
                IsRunning = false;
                // Success is true only when no catch stored a message.
                IsSuccessful = ErrorMessage == null;
            }
        }
    }
}
