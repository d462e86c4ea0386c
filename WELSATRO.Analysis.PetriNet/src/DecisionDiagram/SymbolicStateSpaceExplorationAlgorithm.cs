/*
 * Runs symbolic saturation over the Petri net and publishes its results. It builds an
 * MDDSaturationWithKMData from PetriNet, runs it with the given Partitions, and then exposes the
 * state-space MDD and the Kronecker groups. The groups, together with the net's transitions, are
 * wrapped as an IIndependentLocalStateTransitions. Finally it reports the state, node and level
 * counts.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using MDDAnalysisComponent.DecDiagPackage.MDDPackage;
using MDDAnalysisComponent.Truc.Groups;
using MDDAnalysisComponent.Truc.OperationData;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using PetriNetBase;

namespace WELSATRO.Analysis.PetriNet.DecisionDiagram
{
    public class SymbolicStateSpaceExplorationAlgorithm : AbstractAlgorithm
    {
        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Input]
        public PetriNetBase.PetriNet PetriNet { get; set; }

        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Input]
        public string[][] Partitions { get; set; }

        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Output]
        public MDD Mdd { get; private set; }

        /// <summary>
        /// Public, but it carries no Output attribute, unlike Mdd and LocalStateTransitions.
        /// </summary>
        public KMGroups KmGroups { get; private set; }

        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Output]
        public IIndependentLocalStateTransitions LocalStateTransitions { get; private set; }

        protected override void DoExecute()
        {
            var data = new MDDSaturationWithKMData(PetriNet);
            data.DisableUIInteractions();

            ProgressReporter.ReportMessage(ReportMessageLevel.Status, "Beginning saturation...");

            // The time limit is 600 × 1000 ms, which is ten minutes. The saturation must finish
            // before StateSpace and KMGroups are read.
            data.RunWithLargerStackAndPartitions(Partitions, TimeSpan.FromMilliseconds(600 * 1000), "MDDSaturationWithKMData");

            Mdd = data.StateSpace;
            KmGroups = data.KMGroups;

            // Built from the same KMGroups instance that is stored in KmGroups, so both outputs
            // describe one saturation run.
            LocalStateTransitions = new KroneckerMatrixLocalStateTransitions(data.KMGroups, PetriNet.GetTransitions());

            ProgressReporter.ReportMessage(ReportMessageLevel.Status, "Saturation finished.");
            ProgressReporter.ReportMessage(ReportMessageLevel.Status, "");

            // These counts are read from the finished Mdd, so they reflect the full saturated
            // state space.
            ProgressReporter.ReportMessage(ReportMessageLevel.Status, "States in MDD: {0:N0}", Mdd.Root.SolutionCount);
            ProgressReporter.ReportMessage(ReportMessageLevel.Status, "Nodes in MDD: {0:N0}", Mdd.TotalNodeCount);
            ProgressReporter.ReportMessage(ReportMessageLevel.Status, "Levels in MDD: {0:N0}", Mdd.LevelsDescriptor.LevelCount);
        }
    }
}
