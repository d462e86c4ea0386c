/*
 * Builds a generator matrix of rate expressions over the states of an EDD-encoded state space.
 * FillIn handles one transition at a time. ProjectTransition first caches, for each node, the
 * pairs of local states at which the transition lands on an existing child. DoFillInTopLevel and
 * DoFillIn then descend a source path and a target path together, adding edge labels to get state
 * indices. Where both paths reach terminal one at different indices, the transition's rate is
 * added to that entry. DoExecute then fills empty off-diagonal entries with zero and sets each
 * diagonal entry to the negated row sum.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.EDD;
using ZetaModelChecker.TemporalLogics.Arithmetic;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using System;
using System.Collections.Generic;

namespace WELSATRO.Analysis.PetriNet.SymbolicComputation
{
    public class EddSymbolicGeneratorMatrixComposerAlgorithm : AbstractAlgorithm
    {
        /// <summary>
        /// Cached in DoExecute before FillIn runs; the descent compares nodes against them with ==.
        /// </summary>
        private DDNode<EDDEdge> terminalZero;
        private DDNode<EDDEdge> terminalOne;

        /// <summary>
        /// Maps nodes to pair of (state, targetState) where Node[(state, targetState)] != null
        /// </summary>
        private Dictionary<DDNode<EDDEdge>, List<KeyValuePair<int, int>>> projectedTransition;

        /// <summary>
        /// Makes projectedTransition look nodes up by the == operator instead of the default
        /// comparer's Equals.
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

        [Input]
        public ITransitionRateProvider<Expression> TransitionRateProvider { get; set; }

        [Input]
        public IConstantProvider Constants { get; set; }

        [Input]
        public EddSymbolicStateSpace StateSpace { get; set; }

        [Input]
        public IIndependentLocalStateTransitions LocalStateTransitions { get; set; }

        [Output]
        public IMatrix<Expression> GeneratorMatrix { get; set; }

        protected override void DoExecute()
        {
            ProgressReporter.ReportMessage(ReportMessageLevel.Information, "Filling in the sparse generator matrix...");
            // The fill-in and the diagonal pass treat a null entry as one that holds no rate yet.
            GeneratorMatrix = new ArrayMatrix<Expression>(
                OperationContext.Default,
                StateSpace.Size, StateSpace.Size);

            terminalZero = StateSpace.Graph.TerminalEddLevel.TerminalZero;
            terminalOne = StateSpace.Graph.TerminalEddLevel.TerminalOne;
            FillIn();

            CancellationToken.ThrowIfCancellationRequested();
            ProgressReporter.ReportPercentage(0.9);
            
            ProgressReporter.ReportMessage(ReportMessageLevel.Information, "Computing the diagonal...");
            var zero = Constants.Zero();
            // Example: a row whose only set off-diagonal entries are a and b keeps them, gets zero
            // elsewhere, and ends with -(a + b) on the diagonal.
            for (var i = 0; i < GeneratorMatrix.Rows; i++)
            {
                GeneratorMatrix[i, i] = zero;
                for (var j = 0; j < GeneratorMatrix.Columns; j++)
                {
                    if (i != j)
                    {
                        if (GeneratorMatrix[i, j] == null)
                        {
                            GeneratorMatrix[i, j] = zero;
                        }
                        else
                        {
                            GeneratorMatrix[i, i] = GeneratorMatrix[i, i] + GeneratorMatrix[i, j];
                        }
                    }
                }

                GeneratorMatrix[i, i] = -GeneratorMatrix[i, i];
            }

            ProgressReporter.ReportMessage(ReportMessageLevel.Information, "Symbolic generator matrix of size ({0:N0} X {0:N0}) created", GeneratorMatrix.Rows);
        }

        private void FillIn()
        {
            int level = StateSpace.VariableCount;
            int transitionCount = LocalStateTransitions.TransitionCount;

            // Created once and cleared for each transition, because the cached pairs depend on the
            // transition.
            projectedTransition = new Dictionary<DDNode<EDDEdge>, List<KeyValuePair<int, int>>>(new NodeReferenceEqualityComparer());

            // for each transition
            for (var transition = 0; transition < transitionCount; transition++)
            {
                projectedTransition.Clear();
                // Must run before DoFillInTopLevel, which reads projectedTransition for every
                // target node it reaches.
                ProjectTransition(transition, level, StateSpace.Root);

                // Fill-in takes the first 90% of the progress; for example, transition 5 of 10
                // reports 0.45.
                ProgressReporter.ReportPercentage(0.9 * transition / transitionCount);
                DoFillInTopLevel(
                    transition,
                    level,
                    StateSpace.Root, 0,
                    StateSpace.Root, 0);
            }
        }

        private void DoFillInTopLevel(int transition, int level,
            DDNode<EDDEdge> sourceNode, long sourceOffset,
            DDNode<EDDEdge> targetNode, long targetOffset)
        {
            CancellationToken.ThrowIfCancellationRequested();

            if (targetNode == null || level == 0) return;
            
            var projected = projectedTransition[targetNode];

            // Only the root's pairs are spread over ParallelUtil.For; each branch then descends
            // sequentially in DoFillIn.
            ParallelUtil.For(0, projected.Count, i =>
                {
                    var pair = projected[i];
                    var state = pair.Key;
                    var targetState = pair.Value;
                    var targetEdge = targetNode[targetState];
                    var sourceEdge = sourceNode[state];

                    // A missing or zero source child has no reachable state below it, so that pair
                    // adds nothing.
                    if (sourceEdge.Node == null || sourceEdge.Node == terminalZero) return;
                        // Labels add up along each path, so at the terminals the offsets are the
                        // source and target state indices.
                        DoFillIn(transition, level - 1,
                            sourceEdge.Node, sourceOffset + sourceEdge.Label,
                            targetEdge.Node, targetOffset + targetEdge.Label);
                });
        }

        private void DoFillIn(int transition, int level,
            DDNode<EDDEdge> sourceNode, long sourceOffset, 
            DDNode<EDDEdge> targetNode, long targetOffset)
        {
            CancellationToken.ThrowIfCancellationRequested();

            if (targetNode == null) return;

            // Equal offsets are skipped because DoExecute overwrites the diagonal anyway.
            if (targetNode == terminalOne && sourceNode == terminalOne && sourceOffset != targetOffset)
            {
                var rate = TransitionRateProvider[transition];
                // Earlier transitions, or other paths for this one, may already have set this
                // entry, so the rate is added on.
                if (GeneratorMatrix[sourceOffset, targetOffset] != null)
                {
                    GeneratorMatrix[sourceOffset, targetOffset] += rate;
                }
                else
                {
                    GeneratorMatrix[sourceOffset, targetOffset] = rate;
                }

                return;
            }

            var projected = projectedTransition[targetNode];
            for (var i = 0; i < projected.Count; i++)
            {
                var pair = projected[i];
                var state = pair.Key;
                var targetState = pair.Value;
                
                // The pairs belong to the target node, but the source local state indexes
                // sourceNode, which is a different node on the same level.
                var targetEdge = targetNode[targetState];
                var sourceEdge = sourceNode[state];

                if (sourceEdge.Node == null || sourceEdge.Node == terminalZero) continue;
                DoFillIn(transition, level - 1,
                    sourceEdge.Node, sourceOffset + sourceEdge.Label,
                    targetEdge.Node, targetOffset + targetEdge.Label);
            }
        }

        /// <summary>
        /// Post-order walk that projects children before their parent; the ContainsKey check
        /// projects each shared node only once per transition.
        /// </summary>
        private void ProjectTransition(int transition, int level, DDNode<EDDEdge> targetNode)
        {
            var results = new List<KeyValuePair<int, int>>();
            for (var targetState = 0; targetState <= targetNode.CurrentMaximalKey; targetState++)
			{
                var edge = targetNode[targetState];
                
                if (edge.Node == null) 
                    continue;

                if (!projectedTransition.ContainsKey(edge.Node))
                {
                    ProjectTransition(transition, level - 1, edge.Node);
                }

                var state = LocalStateTransitions.GetSourceState(level - 1, transition, targetState);

                // A result of -1 means there is no source state, so no pair is recorded.
                if (state != -1)
                    results.Add(new KeyValuePair<int, int>(state, targetState));
			}

            results.TrimExcess();

            projectedTransition[targetNode] = results;
        }
    }
}
