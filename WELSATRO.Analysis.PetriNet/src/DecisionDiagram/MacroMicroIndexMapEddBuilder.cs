/*
 * Builds an edge-valued diagram over micro states from a macro state space. Each macro state
 * stands for the product of the local micro states that LocalMacroStates gives for each variable.
 * DoExecute walks the macro states in iteration order and builds one chain diagram per macro
 * state. It disjoin-unions each chain into the root, offset by the number of micro states in all
 * earlier macro states, so micro indices follow macro order. The macro iterator's values must be
 * 0, 1, 2 and so on.
 */
using System;
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.PetriNet.MacroStates;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using ZetaModelChecker.DecisionDiagrams;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.EDD;

namespace WELSATRO.Analysis.PetriNet.DecisionDiagram
{
    public class MacroMicroIndexMapEddBuilder : AbstractAlgorithm
    {
        [Input]
        public ISymbolicStateSpace MacroStateSpace { get; set; }

        [Input]
        public ILocalStateMapping[] LocalMacroStates { get; set; } // the sequence is the same as the variable sequence in the source EDD

        [Output]
        [InPlace("MacroEddGraph")]
        public EDDGraph MicroEddGraph { get { return TargetEddGraph; } }

        [Output]
        public DDNode<EDDEdge> MicroEddRoot { get; private set; }

        [Output]
        public ISymbolicStateSpace MicroStateSpace { get; private set; }

        [Input(MutableDataRequested = true)]
        [Optional]
        public EDDGraph TargetEddGraph { get; set; }

        protected override void DoExecute()
        {
            if (TargetEddGraph == null)
                TargetEddGraph = new EDDGraph(MacroStateSpace.VariableCount);

            // The accumulation starts from the empty set, an edge to terminal zero labelled 0.
            EDDEdge microStateSpaceRoot = EDDEdge.Create(MicroEddGraph.TerminalEddLevel.TerminalZero, 0);
            var macroStateSpaceIterator = MacroStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.Unrestricted());
            long expectedCurrentValue = 0;
            long size = 0;
            while (macroStateSpaceIterator.MoveNext())
            {
                CancellationToken.ThrowIfCancellationRequested();
                // Each macro state's value must equal its position in iteration order. Otherwise
                // the offsets computed from size would not match the macro numbering.
                if (expectedCurrentValue != macroStateSpaceIterator.CurrentValue)
                    throw new NotSupportedException("The macro state index map must be lexicographic");

                long macroStateSize;
                var macroState = BuildSingleMacroStateEdd(macroStateSpaceIterator.Indices, out macroStateSize);
                // size is the micro state count of the earlier macro states. For example, with
                // macro states of sizes 4 and 6, the second is offset by 4 and the total is 10.
                microStateSpaceRoot = MicroEddGraph.TopEddLevel.DisjoinUnion(microStateSpaceRoot, EDDEdge.Create(macroState, size));
                expectedCurrentValue += 1; ;
                size += macroStateSize;
            }

            // Only the root node is kept, so a label on the root edge is dropped and reported.
            if (microStateSpaceRoot.Label != 0)
                ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Discarding nonzero global offset = {0}", microStateSpaceRoot.Label);

            MicroEddRoot = microStateSpaceRoot.Node;
            MicroStateSpace = new EddSymbolicStateSpace(MicroEddGraph, MicroEddRoot, size);
        }

        /// <summary>
        /// Builds one chain bottom-up, with variable 0 just above the terminal level. Each level's
        /// edge label is the local index times the product of the counts of the variables below it,
        /// so variable 0 varies fastest. For counts 2 then 3, variable 0 gets labels 0 and 1,
        /// variable 1 gets labels 0, 2 and 4, and size is 6.
        /// </summary>
        private DDNode<EDDEdge> BuildSingleMacroStateEdd(IReadOnlyList<int> macroState, out long size)
        {
            var currentNode = MicroEddGraph.TerminalEddLevel.TerminalOne;
            EDDLevel level = MicroEddGraph.TerminalEddLevel.UpperEddLevel;
            long totalSize = 1;
            for (int microStateNumber = 0; microStateNumber < macroState.Count; ++microStateNumber)
            {
                var newNode = EDDGraph.CreateNonterminalNode();
                int macroStateNumber = macroState[microStateNumber];
                var localState = LocalMacroStates[microStateNumber];
                int localStateCount = localState.GetMacroStateSize(macroStateNumber);
                for (int localStateIndex = 0; localStateIndex < localStateCount; ++localStateIndex)
                {
                    // The edge key is the flat local state index, while the label uses the
                    // position within the macro state.
                    int microStateNumberOnLevel = localState.ToFlatIndex(macroStateNumber, localStateIndex);
                    newNode[microStateNumberOnLevel] = EDDEdge.Create(currentNode, totalSize * localStateIndex);
                }

                currentNode = level.CheckIn(newNode, false);
                level = level.UpperEddLevel;
                totalSize *= localStateCount;
            }

            size = totalSize;
            return currentNode;
        }
    }
}
