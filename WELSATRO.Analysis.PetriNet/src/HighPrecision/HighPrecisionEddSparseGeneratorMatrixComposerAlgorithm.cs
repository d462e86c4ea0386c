/*
 * Builds a sparse generator matrix in EFloat arithmetic directly from the edge-valued decision
 * diagram of the state space, one transition at a time. For each transition, ProjectTransition
 * records bottom-up, for every node reachable from the root, which (source edge, target edge)
 * index pairs the transition's local move allows at that node's level, caching the result per
 * node. The fill-in then walks a source path and a target path down from the root together. It
 * follows only those pairs and sums edge labels into global state indices. It adds the rate
 * wherever both paths reach the terminal one at different indices, and the diagonal is optionally
 * set to the negated row sums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.Common;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using PeterO.Numbers;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.EDD;


namespace WELSATRO.Analysis.PetriNet.HighPrecision
{
    public class HighPrecisionEddSparseGeneratorMatrixComposerAlgorithm : AbstractAlgorithm
    {
        [Dependency]
        public IBufferProvider OutputBufferProvider { get; set; }


        [Input]
        public EContext PrecisionContext { get; set; }

        [Input]
        public ITransitionRateProvider<EFloat> TransitionRateProvider { get; set; }

        [Input]
        public EddSymbolicStateSpace StateSpace { get; set; }

        [Input]
        public IIndependentLocalStateTransitions LocalStateTransitions { get; set; }

        /// <summary>
        /// Defaults to true; when cleared, the output is the off-diagonal matrix with no diagonal.
        /// </summary>
        bool calculateDiagonal = true;
        [Input]
        public bool CalculateDiagonal { get { return calculateDiagonal; } set { calculateDiagonal = value; } }

        [Output]
        public IMatrix<EFloat> GeneratorMatrix { get; set; }


        /// <summary>
        /// Written by the recursive fill-in, including from the parallel top-level branches.
        /// </summary>
        ISparseMatrix<EFloat> offDiagonalMatrix;
        DDNode<EDDEdge> terminalZero, terminalOne;

        /// <summary>
        /// Keys nodes by reference, so two structurally equal nodes keep separate projections;
        /// equal references always give equal hash codes, as the dictionary requires.
        /// </summary>
        class NodeReferenceEqualityComparer : IEqualityComparer<DDNode<EDDEdge>>
        {
            public bool Equals(DDNode<EDDEdge> x, DDNode<EDDEdge> y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(DDNode<EDDEdge> obj)
            {
                return obj.GetHashCode();
            }
        }

        /// <summary>
        /// Per-transition cache: for each target node, the (source edge index, target edge index)
        /// pairs the current transition allows at that node's level.
        /// </summary>
        Dictionary<DDNode<EDDEdge>, List<KeyValuePair<int, int>>> projectedTransition;

        protected override void DoExecute()
        {
            ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Filling in the sparse generator matrix...");

            offDiagonalMatrix = OutputBufferProvider.GetSparseMatrix<EFloat>(StateSpace.Size, StateSpace.Size);

            terminalZero = StateSpace.Graph.TerminalEddLevel.TerminalZero;
            terminalOne = StateSpace.Graph.TerminalEddLevel.TerminalOne;

            // iterate over all states and fill in matrix elements
            FillIn();
            CancellationToken.ThrowIfCancellationRequested();
            // The fill-in reports progress up to 0.9, leaving the rest for the diagonal.
            ProgressReporter.ReportPercentage(0.9);

            // handle the diagonal
            ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Computing the diagonal...");
            if (calculateDiagonal)
            {
                // Multiplying by -1 entries makes each output entry the negated sum of its row,
                // which becomes the diagonal.
                var oneVector = Vectors.Constant(offDiagonalMatrix.Columns, EFloat.FromDouble(-1));
                var outputVector = OutputBufferProvider.GetVector<EFloat>(offDiagonalMatrix.Rows);

                offDiagonalMatrix.MultiplyFromRight(oneVector, outputVector);

                GeneratorMatrix = offDiagonalMatrix.ToMatrixWithDiagonal(outputVector, false);
            }
            else
            {
                GeneratorMatrix = offDiagonalMatrix;
            }

            ProgressReporter.ReportMessage(
                ReportMessageLevel.Info,
                "Sparse generator matrix of size ({0:N0} X {0:N0}) created with {1:N0} nonzero elements.",
                GeneratorMatrix.Rows,
                Enumerable.Range(0, (int)GeneratorMatrix.Columns).Sum(ind => offDiagonalMatrix.GetNonzeroCount(ind)));
        }

        void FillIn()
        {
            // Number of diagram levels; ProjectTransition uses level - 1 as the component index.
            var depth = StateSpace.VariableCount;

            // at most this many transitions will actually be present in the matrix
            var transitionCount = LocalStateTransitions.TransitionCount;

            // reserve space for the sparse matrix, the assumption is that each transition will result in (in the worst case) one element
            offDiagonalMatrix.ReserveFixed(transitionCount);

            // Created once and cleared for each transition, since the projected pairs depend on
            // the transition.
            projectedTransition = new Dictionary<DDNode<EDDEdge>, List<KeyValuePair<int, int>>>(new NodeReferenceEqualityComparer());

            for (var transition = 0; transition < transitionCount; transition++)
            {
                projectedTransition.Clear();

                // starting in the target node and moving upwards, we project the given local transition
                ProjectTransition(transition, depth, StateSpace.Root);

                // Example: transition 5 of 10 reports 0.45.
                ProgressReporter.ReportPercentage(0.9 * transition / transitionCount);

                // extract non-zero edges, the projection is necessary to continue only in certain portions of the graph
                DoFillInTopLevel(transition, depth, StateSpace.Root, 0, StateSpace.Root, 0);
            }
        }
        
        /// <summary>
        /// Top level of the fill-in, where the root's projected pairs are processed in parallel;
        /// below it, DoFillIn recurses sequentially. Level 0 or a null target produces nothing.
        /// </summary>
        void DoFillInTopLevel(int transition, int level, DDNode<EDDEdge> sourceNode, long sourceOffset, DDNode<EDDEdge> targetNode, long targetOffset)
        {
            CancellationToken.ThrowIfCancellationRequested();

            // the zero matrix represented as "null" DD can produce no matrix elements
            if (targetNode == null || level == 0)
                return;

            var projectedEdges = projectedTransition[targetNode];
            ParallelUtil.For(0, projectedEdges.Count, i =>
            {
                var edgeIndex = projectedEdges[i];
                var sourceIndex = edgeIndex.Key;
                var targetIndex = edgeIndex.Value;

                var targetEdge = targetNode[targetIndex];
                var sourceEdge = sourceNode[sourceIndex];

                // A null or zero-terminal source edge means there is no source state below, so the
                // pair is dropped.
                if (sourceEdge.Node == null || sourceEdge.Node == terminalZero)
                    return;

                // Edge labels accumulate into the global state offsets on each side; for example,
                // labels 4 then 1 lead to index 5.
                DoFillIn(transition, level - 1, sourceEdge.Node, sourceOffset + sourceEdge.Label, targetEdge.Node, targetOffset + targetEdge.Label);
            });
        }

        void DoFillIn(int transition, int level, DDNode<EDDEdge> sourceNode, long sourceOffset, DDNode<EDDEdge> targetNode, long targetOffset)
        {
            CancellationToken.ThrowIfCancellationRequested();

            // the zero matrix represented as "null" DD can produce no matrix elements
            if (targetNode == null)
                return;

            // Both paths reached the terminal one, so the offsets are the global source and target
            // indices. Equal offsets would be a self-loop on the diagonal and are left out.
            if (targetNode == terminalOne && sourceNode == terminalOne && sourceOffset != targetOffset)
            {
                var transitionRate = TransitionRateProvider[transition];
                // Rates of different transitions that hit the same entry are summed under
                // PrecisionContext.
                offDiagonalMatrix[sourceOffset, targetOffset] =
                    offDiagonalMatrix[sourceOffset, targetOffset].Add(transitionRate, PrecisionContext);
                return;
            }

            var projectedEdges = projectedTransition[targetNode];
            for (int i = 0; i < projectedEdges.Count; i++)
            {
                var edgeIndex = projectedEdges[i];
                var sourceIndex = edgeIndex.Key;
                var targetIndex = edgeIndex.Value;

                var targetEdge = targetNode[targetIndex];
                var sourceEdge = sourceNode[sourceIndex];

                if (sourceEdge.Node == null || sourceEdge.Node == terminalZero)
                    continue;

                DoFillIn(transition, level - 1, sourceEdge.Node, sourceOffset + sourceEdge.Label, targetEdge.Node, targetOffset + targetEdge.Label);
            }
        }

        /// <summary>
        /// Builds, bottom-up, the projection for targetNode and every node below it that is not yet
        /// cached. Each non-null edge index is treated as the target local state of component level
        /// - 1. The code asks for the source local state of this transition and keeps the pair when
        /// one exists (-1 means none). Children are projected first, so DoFillIn finds an entry for
        /// every target node it visits.
        /// </summary>
        void ProjectTransition(int transition, int level, DDNode<EDDEdge> targetNode)
        {
            var projectedEdges = new List<KeyValuePair<int, int>>();
            for (int targetIndex = 0; targetIndex <= targetNode.CurrentMaximalKey; targetIndex++)
            {
                var targetEdge = targetNode[targetIndex];
                if (targetEdge.Node == null)
                    continue;

                // Shared subdiagrams are projected only once per transition, thanks to the cache.
                if (!projectedTransition.ContainsKey(targetEdge.Node))
                {
                    // bottom-up search
                    ProjectTransition(transition, level - 1, targetEdge.Node);
                }

                var sourceIndex = LocalStateTransitions.GetSourceState(level - 1, transition, targetIndex);
                if (sourceIndex != -1)
                {
                    projectedEdges.Add(new KeyValuePair<int, int>(sourceIndex, targetIndex));
                }
            }

            // The list is complete and only read afterwards, so spare capacity is released.
            projectedEdges.TrimExcess();
            projectedTransition[targetNode] = projectedEdges;
        }
    }
}
