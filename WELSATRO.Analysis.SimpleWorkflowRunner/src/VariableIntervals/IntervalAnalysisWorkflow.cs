/*
 * Runs an inner workflow once for each combination of interval points and appends a
 * semicolon-separated row of point values and results to a timestamped file. Before each run,
 * every interval's variables are set in a temporary sensitivity configuration that is added to the
 * net and made current. A per-point failure is reported and skipped; only cancellation or an error
 * outside the per-point try ends the loop. Whatever the outcome, the final block restores the
 * previous current configuration and removes the temporary one. The timing of the second point
 * gives an estimate of the remaining time.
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
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.Observer;
using PetriNetBase.Sensitivity;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.VariableIntervals {
    public class IntervalAnalysisWorkflow : IWorkflow {
        private readonly PetriNetBase.PetriNet net;
        private readonly Dictionary<Interval, HashSet<string>> intervalVariablesAssociation;
        private readonly IWorkflowFactory workflowFactory;
        private readonly Boolean isWorkflowReentrant;
        private readonly IProgressReporter progressReporter;
        private readonly String resultDirPath;

        public IntervalAnalysisWorkflow(PetriNetBase.PetriNet net, Dictionary<Interval, HashSet<string>> intervalVariablesAssociation, IWorkflowFactory workflowFactory,
                                        Boolean isWorkflowReentrant, IProgressReporter progressReporter, String resultDirPath) {
            this.net = net;
            this.intervalVariablesAssociation = intervalVariablesAssociation;
            this.workflowFactory = workflowFactory;
            this.isWorkflowReentrant = isWorkflowReentrant;
            this.progressReporter = progressReporter;
            this.resultDirPath = resultDirPath;
        }

        public Boolean IsRunning { get; private set; }
        public Boolean IsSuccessful { get; private set; }
        public String ErrorMessage { get; private set; }
        public Int64 CompletionTimeInMilliseconds { get; private set; }
        public IWorkflowObserver WorkflowObserver { get; set; }

        public List<IAnalysisResult> AnalysisResults { get; }

        public void Run(CancellationToken token) {
            var baseSensitivityConfiguration = net.CurrentSensitivityConfiguration; // If this is null, default values are provided
            SensitivityConfiguration computedSensitivityConfiguration = null;

            try {
                IsRunning = true;
                var watch = Stopwatch.StartNew();

                // This one array fixes both the column order of the file and the digit order of
                // the indexer, so the indices in currentCombination line up with intervals[i].
                var intervals = intervalVariablesAssociation.Keys.ToArray();

                // Each interval contributes its point count as one radix; ToMixedIndices later
                // turns a product index into one point index per interval, in the order of
                // intervals.
                var mixedRadixIndexer = new MixedRadixIndexer(intervals.Select(i => i.NumberOfMeasurePoints).ToArray());
                var currentCombination = new long[intervals.GetLength(0)];

                // Reports progress about every 1% of the points. The Math.Max stops the modulo
                // from dividing by zero below 100 points: 250 points report on every 2nd, and 40
                // points give 40 / 100 = 0, raised to 1, so every point reports.
                long progressReportInterval = Math.Max(mixedRadixIndexer.ProductIndexCount / 100, 1);

                // make sensitivity configuration
                computedSensitivityConfiguration = new SensitivityConfiguration(
                    baseSensitivityConfiguration?.GetValues() ?? net.SensitivityNetParameterCollection.GetDefaultValues()) {
                    Name = Guid.NewGuid().ToString()
                };

                net.SensitivityConfigurationCollection.Add(computedSensitivityConfiguration);
                net.CurrentSensitivityConfiguration = computedSensitivityConfiguration;

                // The inner workflow gets a reporter that discards its output, so only this
                // workflow's percentage and messages reach the caller.
                var ignoreProgressReporter = new NullProgressReporter("Interval Analysis");
                var workflow = workflowFactory.MakeWorkflow(ignoreProgressReporter);

                var innerWatch = new Stopwatch();
                
                // Results are written only if the directory exists; otherwise every point is still
                // computed but nothing is saved. The "O" timestamp contains colons, which are
                // replaced with '-' so the name is a valid Windows file name.
                String resultFile = Directory.Exists(resultDirPath) 
                                        ? Path.Combine(resultDirPath, $"results_{DateTime.Now:O}.csv".Replace(':', '-'))
                                        : null;

                StreamWriter resultWriter = resultFile != null ? new StreamWriter(resultFile, false) : null;

                try {
                    for (Int64 productIndex = 0; productIndex < mixedRadixIndexer.ProductIndexCount; productIndex++) {
                        token.ThrowIfCancellationRequested();

                        // Progress reporting
                        if (productIndex % progressReportInterval == 0) {
                            // The reported fraction is (index + 1) / count, so the first report is
                            // 1/count rather than 0.
                            progressReporter.ReportPercentage((productIndex + 1) / (Double) mixedRadixIndexer.ProductIndexCount);
                        }

                        // Set parameters
                        mixedRadixIndexer.ToMixedIndices(productIndex, currentCombination);
                        for (Int32 combinationIndex = 0; combinationIndex < currentCombination.GetLength(0); combinationIndex++) {
                            var interval = intervals[combinationIndex];
                            var intervalMeasureIndex = currentCombination[combinationIndex];

                            foreach (var variable in intervalVariablesAssociation[interval]) {
                                // Every variable tied to an interval gets the same value. From 0
                                // to 1 with 5 points, index 3 gives 0.75; the Math.Min keeps
                                // rounding from pushing the last point past To.
                                computedSensitivityConfiguration[variable] = Math.Min(interval.From + intervalMeasureIndex * interval.StepSize, interval.To);
                            }
                        }

                        // A non-reentrant workflow is rebuilt before every point after the first,
                        // so no state carries over from the previous run.
                        if (productIndex > 0 && !isWorkflowReentrant) {
                            // Reinitialize workflow
                            workflow = workflowFactory.MakeWorkflow(ignoreProgressReporter);
                        }

                        // The inner stopwatch starts at point 1 and stops after it, so it times
                        // only the second point and leaves out the first.
                        if (productIndex == 1) {
                            // Ignore the first estimation
                            innerWatch.Start();
                        }

                        try {
                            // Builds the point values as invariant-culture text joined by ';', in
                            // interval order, for the start of the result row.
                            var currentCombinationForMessage = string.Join(";", currentCombination.Select((c, i) => (Math.Min(intervals[i].From + currentCombination[i] * intervals[i].StepSize, intervals[i].To).ToString(CultureInfo.InvariantCulture))));

                            // Run computation
                            workflow.Run(token);

                            if (workflow.IsSuccessful) {
                                if (resultFile != null) {
                                    // The header is written only while handling point 0, and only
                                    // when that run succeeded; its result names come from that
                                    // first run's AnalysisResults.
                                    if (productIndex == 0) {
                                        var analysisResultTitles = new List<string>(intervals.Select(i => i.Name));

                                        analysisResultTitles.AddRange(workflow.AnalysisResults.Select(r => r.ResultName));

                                        resultWriter.WriteLine(String.Join(";", analysisResultTitles));
                                    }

                                    // Splitting on ';' and joining with ';' gives back the same
                                    // string, so this writes the point values unchanged.
                                    resultWriter.Write($"{String.Join(";", currentCombinationForMessage.Split(';'))}");
                                    resultWriter.WriteLine(";" + String.Join(";", workflow.AnalysisResults.Select(r => r.ValueString)));
                                }
                            } else {
                                // Unsuccessful points are reported with each interval name
                                // directly followed by its value, such as "rate0.5", and the loop
                                // continues with the next point.
                                progressReporter.ReportMessage(ReportMessageLevel.Error, $"UNSUCCESSFUL for {String.Join(";", currentCombination.Select((c, i) => intervals[i].Name + Math.Min(intervals[i].From + currentCombination[i] * intervals[i].StepSize, intervals[i].To).ToString(CultureInfo.InvariantCulture)))}: {workflow.ErrorMessage}");
                            }
                        } catch (Exception ex) {
                            // An OperationCanceledException thrown inside workflow.Run is caught
                            // here as well and reported as FAILURE; the loop then stops at the
                            // next ThrowIfCancellationRequested check.
                            progressReporter.ReportMessage(ReportMessageLevel.Error, $"FAILURE for {String.Join(";", currentCombination.Select((c, i) => intervals[i].Name + Math.Min(intervals[i].From + currentCombination[i] * intervals[i].StepSize, intervals[i].To).ToString(CultureInfo.InvariantCulture)))}: {ex.Message}");
                        }

                        // Calculate approximate remaining time after second round
                        if (productIndex == 1) {
                            innerWatch.Stop();

                            progressReporter.ReportMessage(ReportMessageLevel.Status, "");
                            progressReporter.ReportMessage(ReportMessageLevel.Status, "Analysis time for 2nd run: {0}", innerWatch.Elapsed.ToString("dd\\d\\ hh\\h\\ mm\\m\\ ss\\s\\ fff\\m\\s"));
                            // The estimate assumes every remaining point takes as long as the
                            // second one: 102 points at 3 s each leave 100 × 3 s = 300 s, printed
                            // as "00d 00h 05m 00s 000ms".
                            progressReporter.ReportMessage(ReportMessageLevel.Status, "Estimated remaining time: {0}",
                                                           TimeSpan.FromMilliseconds((mixedRadixIndexer.ProductIndexCount - 2) * innerWatch.ElapsedMilliseconds)
                                                                   .ToString("dd\\d\\ hh\\h\\ mm\\m\\ ss\\s\\ fff\\m\\s"));
                            progressReporter.ReportMessage(ReportMessageLevel.Status, "");
                        }
                    }

                } finally {
                    // Flushing and closing here keeps the rows already written even when the loop
                    // ends by cancellation or by an exception.
                    resultWriter?.Flush();
                    resultWriter?.Close();
                }

                watch.Stop();
                progressReporter.ReportMessage(ReportMessageLevel.Status, "");
                progressReporter.ReportMessage(ReportMessageLevel.Status, "DONE in: {0}", watch.Elapsed.ToString("dd\\d\\ hh\\h\\ mm\\m\\ ss\\s\\ fff\\m\\s"));

                IsRunning = false;
                IsSuccessful = true;
                CompletionTimeInMilliseconds = watch.ElapsedMilliseconds;

            } catch (OperationCanceledException) {
                IsRunning = false;
                IsSuccessful = false;
                ErrorMessage = "CANCELED";
            } catch (Exception ex) {
                IsRunning = false;
                IsSuccessful = false;
                ErrorMessage = ex.Message;
            } finally {
                // Runs on every exit path, so the net ends with its original current configuration
                // and without the temporary one.
                net.CurrentSensitivityConfiguration = baseSensitivityConfiguration;
                net.SensitivityConfigurationCollection.Remove(computedSensitivityConfiguration);
            }
        }
    }
}
