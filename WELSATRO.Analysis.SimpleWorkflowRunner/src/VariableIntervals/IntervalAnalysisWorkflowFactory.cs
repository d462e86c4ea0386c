/*
 * Holds the net, the interval-to-variables map, the inner workflow factory, the reentrancy flag
 * and the result directory. On each MakeWorkflow call it builds a new IntervalAnalysisWorkflow
 * from these and the caller's progress reporter. The map and the factory are passed on by
 * reference, so every workflow it creates shares them.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.VariableIntervals {
    using Common.Algorithm;

    using PetriNetBase;

    public class IntervalAnalysisWorkflowFactory : IWorkflowFactory {
        private readonly PetriNet net;
        private readonly Dictionary<Interval, HashSet<string>> intervalVariablesAssociation;
        private readonly IWorkflowFactory workflowFactory;
        private readonly bool isWorkflowReentrant;
        private readonly string resultDirPath;

        public IntervalAnalysisWorkflowFactory(PetriNet net, Dictionary<Interval, HashSet<string>> intervalVariablesAssociation,
                                               IWorkflowFactory workflowFactory, bool isWorkflowReentrant, string resultDirPath) {
            this.net = net;
            this.intervalVariablesAssociation = intervalVariablesAssociation;
            this.workflowFactory = workflowFactory;
            this.isWorkflowReentrant = isWorkflowReentrant;
            this.resultDirPath = resultDirPath;
        }

        public string Name => "Analysis for variable intervals";

        /// <summary>
        /// The reporter given here is the one that receives percentages and messages; the inner
        /// workflows get their own discarding reporter.
        /// </summary>
        public IWorkflow MakeWorkflow(IProgressReporter progressReporter) {
            return new IntervalAnalysisWorkflow(net, intervalVariablesAssociation, workflowFactory, isWorkflowReentrant, progressReporter, resultDirPath);
        }
    }
}
