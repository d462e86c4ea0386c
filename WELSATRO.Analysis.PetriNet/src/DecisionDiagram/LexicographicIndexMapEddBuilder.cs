/*
 * Converts an MDD rooted at RootToConvert into an edge-valued diagram whose edge labels number the
 * encoded states in lexicographic order. The result is wrapped, with the total state count, in an
 * EddSymbolicStateSpace. DoExecute first creates or checks the target graph. ConvertNode then
 * recurses from the top level down and memoizes each source node together with its converted node
 * and the number of states below it, so shared subgraphs are converted only once. DoConvertNode
 * labels child edge i with the summed sizes of children 0 to i-1. The cache exists only for the
 * duration of a single DoExecute call.
 */
using System;
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using ZetaModelChecker.DecisionDiagrams;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.EDD;
using ZetaModelChecker.DecisionDiagrams.MDD;

namespace WELSATRO.Analysis.PetriNet.DecisionDiagram
{
    public class LexicographicIndexMapEddBuilder : AbstractAlgorithm
    {
        /// <summary>
        /// Keeps the subtree state count next to the converted node, because a parent needs that
        /// count for its offsets even when the child comes from the cache.
        /// </summary>
        private struct CachedNode
        {
            public readonly DDNode<EDDEdge> Node;
            public readonly long SubtreeSize;

            public CachedNode(DDNode<EDDEdge> node, long subtreeSize)
            {
                Node = node;
                SubtreeSize = subtreeSize;
            }
        }

        private Dictionary<DDNode<MDDEdge>, CachedNode> conversionCache;

        [Input]
        public MDDGraph MddToConvert { get; set; }

        [Input]
        public DDNode<MDDEdge> RootToConvert { get; set; }

        [Output]
        public DDNode<EDDEdge> ConvertedRoot { get; private set; }

        [Output]
        [InPlace("TargetEddGraph")]
        public EDDGraph ConvertedEdd { get { return TargetEddGraph; } }

        [Output]
        public EddSymbolicStateSpace StateSpace { get; private set; }

        [Input(MutableDataRequested = true)]
        [Optional]
        public EDDGraph TargetEddGraph { get; set; }

        protected override void DoExecute()
        {
            int numberOfVariables = MddToConvert.NumberOfVariables;
            // A supplied graph is reused and must have the same variable count as the source.
            // Otherwise a fresh graph is created.
            if (TargetEddGraph == null)
                TargetEddGraph = new EDDGraph(numberOfVariables);
            else if (TargetEddGraph.NumberOfVariables != numberOfVariables)
                throw new ArgumentException("Number of variables in target MDD do not match the source MDD");

            try
            {
                conversionCache = new Dictionary<DDNode<MDDEdge>, CachedNode>();

                long setSize;
                // setSize receives the number of states encoded below the root. That number
                // becomes the state space size.
                ConvertedRoot = ConvertNode(RootToConvert, TargetEddGraph.TopEddLevel, out setSize);
                StateSpace = new EddSymbolicStateSpace(ConvertedEdd, ConvertedRoot, setSize);

                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Converted {0} nodes with {1} states",
                                               conversionCache.Count, setSize);
            }
            finally
            {
                conversionCache = null; // prevent memory leaks
            }
        }

        private DDNode<EDDEdge> ConvertNode(DDNode<MDDEdge> toConvert, EDDLevel targetLevel, out long subtreeSize)
        {
            if (toConvert == null)
            {
                // A missing child encodes no states, so it adds nothing to its parent's offsets.
                subtreeSize = 0;
                return TargetEddGraph.TerminalEddLevel.TerminalZero;
            }

            CachedNode cachedNode;
            if (conversionCache.TryGetValue(toConvert, out cachedNode))
            {
                subtreeSize = cachedNode.SubtreeSize;
                return cachedNode.Node;
            }
            
            var convertedNode = DoConvertNode(toConvert, targetLevel, out subtreeSize);
            conversionCache.Add(toConvert, new CachedNode(convertedNode, subtreeSize));
            return convertedNode;
        }

        private DDNode<EDDEdge> DoConvertNode(DDNode<MDDEdge> toConvert, EDDLevel targetLevel, out long subtreeSize)
        {
            // Terminals are compared by identity with the source graph's terminal nodes. Terminal
            // one counts as exactly one state, namely the path that reaches it.
            if (toConvert == MddToConvert.TerminalMddLevel.TerminalZero)
            {
                subtreeSize = 0;
                return TargetEddGraph.TerminalEddLevel.TerminalZero;
            }
            if (toConvert == MddToConvert.TerminalMddLevel.TerminalOne)
            {
                subtreeSize = 1;
                return TargetEddGraph.TerminalEddLevel.TerminalOne;
            }

            var convertedNode = EDDGraph.CreateNonterminalNode();
            EDDLevel childTargetLevel = targetLevel.LowerEddLevel;
            // Running offset, for example: children with 3, 0 and 2 states get edge labels 0, 3
            // and 3, and the node's size is 5.
            long currentSubtreeStart = 0;
            for (int index = 0; index <= toConvert.CurrentMaximalKey; ++index)
            {
                long convertedChildSubtreeSize;
                var convertedChild = ConvertNode(toConvert[index].Node, childTargetLevel, out convertedChildSubtreeSize);
                convertedNode[index] = EDDEdge.Create(convertedChild, currentSubtreeStart);
                currentSubtreeStart += convertedChildSubtreeSize;
            }
            subtreeSize = currentSubtreeStart;
            // The node returned by CheckIn, not convertedNode, is the one cached and linked by the
            // parent.
            return targetLevel.CheckIn(convertedNode, false);
        }
    }
}
