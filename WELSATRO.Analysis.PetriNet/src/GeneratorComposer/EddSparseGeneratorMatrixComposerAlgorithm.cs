/*
 * Fills a flat sparse generator matrix from a state space stored as an edge-valued decision
 * diagram, where the labels along a path from the root add up to a state's index. For each
 * transition, ProjectTransition first records, for every node below the root, the (source value,
 * target value) pairs the transition links at that node's level. DoFillInTopLevel and DoFillIn
 * then walk a source path and a target path side by side, following only those pairs. Where both
 * paths reach the one terminal at different indices, the transition rate is added at (source,
 * target). The projection is rebuilt for each transition and shared with the walk through the
 * projectedTransition field.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.MacroStates;
using System;
using System.Collections.Generic;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.EDD;
using System.Linq;

namespace WELSATRO.Analysis.PetriNet.GeneratorComposer
{
    public class EddSparseGeneratorMatrixComposerAlgorithm : AbstractAlgorithm
    {
        private ISparseMatrix<double> offDiagonalMatrix;

        private DDNode<EDDEdge> terminalZero;
        private DDNode<EDDEdge> terminalOne;

        /// <summary>
        /// For the current transition, maps each target node to the (source value, target value)
        /// pairs the transition allows at its level.
        /// </summary>
        private Dictionary<DDNode<EDDEdge>, List<KeyValuePair<int, int>>> projectedTransition;

        [Dependency]
        public IBufferProvider OutputBufferProvider { get; set; }

        [Input]
        public ITransitionRateProvider<double> TransitionRateProvider { get; set; }

        [Input]
        public EddSymbolicStateSpace StateSpace { get; set; }

        [Input]
        public IIndependentLocalStateTransitions LocalStateTransitions { get; set; }

        /// <summary>
        /// When false, the matrix without a computed diagonal is returned as the generator.
        /// </summary>
        [Input]
        public bool CalculateDiagonal
        {
            get { return calculateDiagonal; }
            set { calculateDiagonal = value; }
        }

        private bool calculateDiagonal = true;

        [Output]
        public IMatrix<double> GeneratorMatrix { get; set; }

        protected override void DoExecute()
        {
            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Filling in the sparse generator matrix...");
            offDiagonalMatrix = OutputBufferProvider.GetSparseMatrix<double>(StateSpace.Size, StateSpace.Size);

            terminalZero = StateSpace.Graph.TerminalEddLevel.TerminalZero;
            terminalOne = StateSpace.Graph.TerminalEddLevel.TerminalOne;

            FillIn();
            CancellationToken.ThrowIfCancellationRequested();
            ProgressReporter.ReportPercentage(0.9);

            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Computing the diagonal...");
            if (calculateDiagonal)
            {
                var minusIdentity = Vectors.Constant(offDiagonalMatrix.Columns, -1d);
                var diagonal = OutputBufferProvider.GetVector<double>(offDiagonalMatrix.Rows);
                offDiagonalMatrix.MultiplyFromRight(minusIdentity, diagonal);
                GeneratorMatrix = offDiagonalMatrix.ToMatrixWithDiagonal(diagonal);
            }
            else
                GeneratorMatrix = offDiagonalMatrix;
            ProgressReporter.ReportMessage(ReportMessageLevel.Debug,
                "Sparse generator matrix of size (" + GeneratorMatrix.Rows.ToString("N0") + " X " + GeneratorMatrix.Rows.ToString("N0") +
                ") created with " + Enumerable.Range(0, (int)GeneratorMatrix.Columns).Sum(ind => offDiagonalMatrix.GetNonzeroCount(ind)).ToString("N0") + " nonzero elements.");
        }

        private void FillIn()
        {
            var variableCount = StateSpace.VariableCount;
            var transitionCount = LocalStateTransitions.TransitionCount;
            // Each transition gives a target state at most one source, so a state receives at most
            // one entry per transition.
            offDiagonalMatrix.ReserveFixed(transitionCount);

            projectedTransition = new Dictionary<DDNode<EDDEdge>, List<KeyValuePair<int, int>>>(new NodeReferenceEqualityComparer());

            for (int transition = 0; transition < transitionCount; transition++)
            {
                // The projection depends on the transition, so entries from the previous
                // transition are removed first.
                projectedTransition.Clear();
                ProjectTransition(transition, variableCount, StateSpace.Root);
                ProgressReporter.ReportPercentage(0.9 * transition / transitionCount);
                // Both walks start at the root with offset 0, and level counts the variables still
                // to be passed.
                DoFillInTopLevel(transition, variableCount, StateSpace.Root, 0, StateSpace.Root, 0);
            }
        }

        /// <summary>
        /// Works like DoFillIn at the root, except that the root's connections are processed in
        /// parallel, each with its own nodes and offsets.
        /// </summary>
        private void DoFillInTopLevel(int transition, int level, DDNode<EDDEdge> sourceNode, long sourceOffset, DDNode<EDDEdge> targetNode, long targetOffset)
        {
            CancellationToken.ThrowIfCancellationRequested();
            if (targetNode == null || level == 0)
                return;

            var connections = projectedTransition[targetNode];
            ParallelUtil.For(0, connections.Count, i =>
            {
                var connection = connections[i];
                int sourceIndex = connection.Key;
                int targetIndex = connection.Value;
                var t = targetNode[targetIndex];
                var s = sourceNode[sourceIndex];

                if (s.Node == null || s.Node == terminalZero)
                    return;

                // Offsets grow by the edge labels; e.g. labels 3 then 1 on a path give state index
                // 4.
                DoFillIn(transition, level - 1, s.Node, sourceOffset + s.Label, t.Node, targetOffset + t.Label);
            });
        }

        private void DoFillIn(int transition, int level, DDNode<EDDEdge> sourceNode, long sourceOffset, DDNode<EDDEdge> targetNode, long targetOffset)
        {
            CancellationToken.ThrowIfCancellationRequested();
            if (targetNode == null)
                return;

            // Equal offsets would be a self-loop, which is not written to the matrix.
            if (targetNode == terminalOne && sourceNode == terminalOne && sourceOffset != targetOffset)
            {
                var rate = TransitionRateProvider[transition];
                offDiagonalMatrix.AddValueToElement(sourceOffset, targetOffset, rate);
                return;
            }

            var connections = projectedTransition[targetNode];
            for (int i = 0; i < connections.Count; i++)
            {
                var connection = connections[i];
                int sourceIndex = connection.Key;
                int targetIndex = connection.Value;
                var t = targetNode[targetIndex];
                var s = sourceNode[sourceIndex];

                // A source value missing from the node, or one leading to the zero terminal, means
                // that source state is not in the state space.
                if (s.Node == null || s.Node == terminalZero)
                    continue;

                DoFillIn(transition, level - 1, s.Node, sourceOffset + s.Label, t.Node, targetOffset + t.Label);
            }

        }

        /// <summary>
        /// The purpose of this function is to make sure that recursive generation later 
        /// only walks the edds through nonzero edges that really correspond to edges
        /// induced by the local transition.
        /// </summary>
        private void ProjectTransition(int transition, int level, DDNode<EDDEdge> targetNode)
        {
            var localConnections = new List<KeyValuePair<int, int>>();
            for (int targetIndex = 0; targetIndex <= targetNode.CurrentMaximalKey; targetIndex++)
            {
                var edge = targetNode[targetIndex];
                if (edge.Node == null)
                    continue;

                // Nodes shared by several paths are projected once, since the dictionary is
                // checked before recursing.
                if (!projectedTransition.ContainsKey(edge.Node))
                    ProjectTransition(transition, level - 1, edge.Node);

                // The variable for a node is level - 1, e.g. the root of 3 variables uses
                // component 2; -1 means no source leads to this target value.
                int sourceIndex = LocalStateTransitions.GetSourceState(level - 1, transition, targetIndex);
                if (sourceIndex != -1)
                    localConnections.Add(new KeyValuePair<int, int>(sourceIndex, targetIndex));
            }

            localConnections.TrimExcess();
            projectedTransition[targetNode] = localConnections;
        }

        /// <summary>
        /// Makes the projection dictionary match nodes with == and the node's own hash code.
        /// </summary>
        private class NodeReferenceEqualityComparer : IEqualityComparer<DDNode<EDDEdge>>
        {
            public bool Equals(DDNode<EDDEdge> x, DDNode<EDDEdge> y)
            {
                return x == y;
            }

            public int GetHashCode(DDNode<EDDEdge> obj)
            {
                return obj.GetHashCode();
            }
        }
    }
}
