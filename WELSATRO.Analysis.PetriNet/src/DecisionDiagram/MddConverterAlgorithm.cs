/*
 * Copies an MDD from the MDDPackage library into an MDDGraph node by node, starting at the root
 * and moving one target level down per recursion. ConvertNode memoizes each source node, so shared
 * nodes are converted only once. Null children and zero nodes become TerminalZero, and the
 * source's terminal one becomes TerminalOne. The cache exists only during DoExecute.
 */
using System;
using System.Collections.Generic;
using MDDAnalysisComponent.DecDiagPackage.MDDPackage;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using ZetaModelChecker.DecisionDiagrams;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;

namespace WELSATRO.Analysis.PetriNet.DecisionDiagram
{
    public class MddConverterAlgorithm : AbstractAlgorithm
    {
        private Dictionary<MDDNode, DDNode<MDDEdge>> conversionCache;

        [Input]
        public MDDAnalysisComponent.DecDiagPackage.MDDPackage.MDD PetriToolMdd { get; set; }

        [Output]
        [InPlace("TargetMddGraph")]
        public MDDGraph ConvertedMdd { get { return TargetMddGraph; } }

        [Output]
        public DDNode<MDDEdge> ConvertedRoot { get; private set; }

        [Input(MutableDataRequested = true)]
        [Optional]
        public MDDGraph TargetMddGraph { get; set; }

        protected override void DoExecute()
        {
            // The target gets one variable fewer than the source's level count. For example, 4
            // levels give 3 variables.
            int numberOfVariables = PetriToolMdd.LevelsDescriptor.LevelCount - 1;
            if (TargetMddGraph == null)
                TargetMddGraph = new MDDGraph(numberOfVariables);
            else if (TargetMddGraph.NumberOfVariables != numberOfVariables)
                throw new ArgumentException("Number of variables in target MDD do not match the source MDD");

            try
            {
                // The cache is presized to the source node count so it does not need to grow.
                conversionCache = new Dictionary<MDDNode, DDNode<MDDEdge>>(PetriToolMdd.TotalNodeCount);
                ConvertedRoot = ConvertNode(PetriToolMdd.Root, TargetMddGraph.TopMddLevel);

                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Converted {0} nodes", conversionCache.Count);
            }
            finally
            {
                conversionCache = null; // prevent memory leaks
            }
        }

        private DDNode<MDDEdge> ConvertNode(MDDNode petriToolNode, MDDLevel targetLevel)
        {
            // Null is treated as the empty set and is not cached.
            if (petriToolNode == null)
                return TargetMddGraph.TerminalMddLevel.TerminalZero;

            DDNode<MDDEdge> convertedNode;
            if (!conversionCache.TryGetValue(petriToolNode, out convertedNode))
            {
                convertedNode = DoConvertNode(petriToolNode, targetLevel);
                conversionCache.Add(petriToolNode, convertedNode);
            }
            return convertedNode;
        }

        private DDNode<MDDEdge> DoConvertNode(MDDNode petriToolNode, MDDLevel targetLevel)
        {
            // Zero nodes are tested before the terminal one, so both terminals are resolved before
            // any edges are read.
            if (petriToolNode.IsZeroNode)
                return TargetMddGraph.TerminalMddLevel.TerminalZero;
            if (petriToolNode == PetriToolMdd.LevelsDescriptor.TerminalONE)
                return TargetMddGraph.TerminalMddLevel.TerminalOne;

            var convertedNode = MDDGraph.CreateNonterminalNode();
            var childTargetLevel = targetLevel.LowerMddLevel;
            // Source edge i becomes key i of the new node, and its child is converted one level
            // lower.
            for (int edgeIndex = 0; edgeIndex < petriToolNode.EdgeCount; ++edgeIndex)
            {
                var convertedChild = ConvertNode(petriToolNode[edgeIndex], childTargetLevel);
                convertedNode[edgeIndex] = MDDEdge.Create(convertedChild);
            }
            // The node returned by CheckIn is the one that is cached and linked by the parent.
            return targetLevel.CheckIn(convertedNode, false);
        }
    }
}
