/*
 * Collapses a multi-valued decision diagram into a smaller one whose edges stand for groups of
 * local states (macro states). ConstructMacroStates walks the levels from the top variable down.
 * At each level it collects the local states that lead to a non-null, non-zero child. It then
 * groups those states that every node on that level sends to the same child, and the groups become
 * that component's LocalStateMapping. DoExecute then rebuilds the diagram from MicroMddRoot
 * through ConvertNode, which follows one representative per group and memoizes results. The
 * mappings must be built first, because DoConvertNode reads LocalMacroStates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.PetriNet.MacroStates;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;

namespace WELSATRO.Analysis.PetriNet.DecisionDiagram
{
    public class MddMacroStateFinder : AbstractAlgorithm
    {
        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Input]
        public MDDGraph MddGraph { get; set; }

        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Input]
        public DDNode<MDDEdge> MicroMddRoot { get; set; }

        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Output]
        public DDNode<MDDEdge> MacroMddRoot { get; private set; }

        [SuppressMessage("JetBrains.ReSharper.Analysis.NotResolved", "ResolvedAttribute",
            Justification = "JetBrains.Annotations is not referenced, so ReSharper does not recognize special treatment.")]
        [Output]
        public ILocalStateMapping[] LocalMacroStates { get; private set; }


        /// <summary>
        /// Both terminals are read from MddGraph at the start of DoExecute. Every helper compares
        /// against these references, so the helpers only work after DoExecute has set them.
        /// </summary>
        private DDNode<MDDEdge> terminalZero;
        private DDNode<MDDEdge> terminalOne;
        /// <summary>
        /// Maps each source node to its converted node. It exists only while ConvertNode runs and
        /// is nulled in the finally block, even when conversion throws.
        /// </summary>
        private Dictionary<DDNode<MDDEdge>, DDNode<MDDEdge>> conversionCache; 


        protected override void DoExecute()
        {
            terminalZero = MddGraph.TerminalMddLevel.TerminalZero;
            terminalOne = MddGraph.TerminalMddLevel.TerminalOne;

            ProgressReporter.ReportMessage(ReportMessageLevel.Status, "Constructing macro states...");
            LocalMacroStates = ConstructMacroStates();

            int count = MddGraph.NumberOfVariables;

            ProgressReporter.ReportMessage(ReportMessageLevel.Status, "Constructing macro MDD...");
            conversionCache = new Dictionary<DDNode<MDDEdge>, DDNode<MDDEdge>>();

            try
            {
                // Conversion starts at the root with the highest component index, count - 1,
                // paired with the top level. Each recursive step lowers both together.
                MacroMddRoot = ConvertNode(MicroMddRoot, count - 1, MddGraph.TopMddLevel);
                // The two terminals are never cached, so they are added to the number of cache
                // entries.
                ProgressReporter.ReportMessage(ReportMessageLevel.Status, "Macro MDD with {0} nodes", conversionCache.Count + 2);
            }
            finally
            {
                conversionCache = null;
            }
        }

        private ILocalStateMapping[] ConstructMacroStates()
        {
            int count = MddGraph.NumberOfVariables;

            ILocalStateMapping[] mappings = new ILocalStateMapping[count];

            // Component indices run from count - 1 at the root down to 0. thisLevel always holds
            // the distinct nodes reached on the current component's level.
            HashSet<DDNode<MDDEdge>> thisLevel = new HashSet<DDNode<MDDEdge>>{ MicroMddRoot };

            for (int component = count - 1; component >= 0; component--)
            {
                // Discover the edges that occur in the local state space
                HashSet<int> localMicroStates = new HashSet<int>();
                HashSet<DDNode<MDDEdge>> nextLevel = new HashSet<DDNode<MDDEdge>>();

                DiscoverEdges(thisLevel, localMicroStates, nextLevel);
                ProgressReporter.ReportMessage(ReportMessageLevel.Status, "Component {0}: {1} micro states", component + 1, localMicroStates.Count);

                // Partition refinement until the local state partition becomes stable
                var localMacroStates = PartitionRefinement(thisLevel, localMicroStates);
                var localMapping = new LocalStateMapping(localMacroStates);

                mappings[component] = localMapping;
                ProgressReporter.ReportMessage(ReportMessageLevel.Status, "Component {0}: {1} macro states", component + 1, localMacroStates.Count);
                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Component {0}: {1}", component + 1, localMapping);

                // The children discovered for this level become the node set refined for the next
                // lower component.
                thisLevel = nextLevel;
            }

            return mappings;
        }

        private void DiscoverEdges(ISet<DDNode<MDDEdge>> thisLevel, ISet<int> localMicroStates, ISet<DDNode<MDDEdge>> nextLevel)
        {
            foreach (DDNode<MDDEdge> node in thisLevel)
            {
                for (int localState = 0; localState <= node.CurrentMaximalKey; localState++)
                {
                    MDDEdge child = node[localState];
                    // A null child and terminalZero both mean no state continues that way, so such
                    // local states are left out of the micro states and out of the next level.
                    if (child.Node != null && child.Node != terminalZero)
                    {
                        localMicroStates.Add(localState);
                        nextLevel.Add(child.Node);
                    }
                }
            }
        }

        private List<HashSet<int>> PartitionRefinement(ISet<DDNode<MDDEdge>> thisLevel, HashSet<int> localMicroStates)
        {
            // Refinement begins with one part holding every reachable micro state. Splitting then
            // only ever makes parts smaller.
            List<HashSet<int>> localMacroStates = new List<HashSet<int>> { new HashSet<int>(localMicroStates) };

            foreach (DDNode<MDDEdge> currentNode in thisLevel)
            {
                // Count is re-read on every pass, so parts appended while handling the same node
                // are refined against it too. For example, a node whose children for states
                // 0,1,2,3 are A,A,B,C first gives {0,1},{2,3}, and then {2,3} splits into {2},{3}.
                // The loop stops early once every micro state has its own part.
                for(int i = 0; i < localMacroStates.Count && localMacroStates.Count < localMicroStates.Count; i++)
                {
                    HashSet<int> part = localMacroStates[i];

                    if(part.Count == 0)
                    {
                        throw new NotSupportedException("Current partition is empty");
                    }

                    if (part.Count == 1)
                    {
                        continue;
                    }
                    HashSet<int> splittedPart = new HashSet<int>();

                    using (var enumerator = part.GetEnumerator())
                    {
                        enumerator.MoveNext();

                        // The first element of the part acts as its representative. A null child
                        // is treated as terminalZero so that it can be compared by reference.
                        DDNode<MDDEdge> targetNodeOfPart = currentNode[enumerator.Current].Node ?? terminalZero;
                        var isTerminalZeroTarget = ReferenceEquals(targetNodeOfPart, terminalZero);

                        while (enumerator.MoveNext())
                        {
                            int localStateOfOtherNode = enumerator.Current;

                            DDNode<MDDEdge> targetNodeOfOtherNode = currentNode[localStateOfOtherNode].Node;

                            if(ReferenceEquals(targetNodeOfOtherNode, targetNodeOfPart))
                            {
                                continue;
                            }

                            // A null child matches a terminalZero representative, so the two kinds
                            // of missing edge stay together in one part.
                            if(isTerminalZeroTarget && ReferenceEquals(targetNodeOfOtherNode, null))
                            {
                                continue;
                            }

                            splittedPart.Add(localStateOfOtherNode);
                        }
                    }

                    if (splittedPart.Count == 0)
                    {
                        continue;
                    }

                    // The representative always stays, so the remaining part is never emptied.
                    // Because each node pass only splits parts, every part ends up mapping all its
                    // states to the same child for every node.
                    part.ExceptWith(splittedPart);
                    localMacroStates.Add(splittedPart);
                }
            }

            return localMacroStates;
        }

        private DDNode<MDDEdge> ConvertNode(DDNode<MDDEdge> node, int component, MDDLevel targetLevel)
        {
            if (node == null || ReferenceEquals(node, terminalZero))
            {
                return terminalZero;
            }

            if (ReferenceEquals(node, terminalOne))
            {
                return terminalOne;
            }

            DDNode<MDDEdge> result;
            // The cache key is the source node alone, so a stored result is reused whatever
            // component and level a later call passes.
            if (!conversionCache.TryGetValue(node, out result))
            {
                result = DoConvertNode(node, component, targetLevel);
                conversionCache.Add(node, result);
            }
            return result;
        }

        private DDNode<MDDEdge> DoConvertNode(DDNode<MDDEdge> node, int component, MDDLevel targetLevel)
        {
            MDDVariable targetVariable = (MDDVariable) targetLevel;

            ILocalStateMapping localMapping = LocalMacroStates[component];
            int localMacroStateCount = localMapping.MacroStateCount;

            DDNode<MDDEdge> macroNode = MDDGraph.CreateNonterminalNode();
            for (int macroIndex = 0; macroIndex < localMacroStateCount; macroIndex++)
            {
                // Relative index 0 picks the first micro state of the macro state. Refinement
                // guarantees that every member leads from this node to the same child, so any
                // member would give the same result.
                int microStateIndex = localMapping.ToFlatIndex(macroIndex, 0);
                DDNode<MDDEdge> sourceNode = ConvertNode(node[microStateIndex].Node, component - 1, targetLevel.LowerMddLevel);
                macroNode[macroIndex] = MDDEdge.Create(sourceNode);
            }
            // The finished node is registered with the target level's variable, and that call's
            // return value is used in place of macroNode.
            return targetVariable.CheckIn(macroNode, false);
        }
    }
}
