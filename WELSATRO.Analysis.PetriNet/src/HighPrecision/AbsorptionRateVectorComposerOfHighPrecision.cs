/*
 * Builds, for each state of the symbolic state space, the sum of the scaled rates of the
 * transitions whose guide yields that state, stored as high-precision EFloat values. DoExecute
 * sizes or clears the output vector and then walks every transition in order.
 * AggregateTransitionRates adds each relevant transition's rate into the entries of the states its
 * guide selects. All arithmetic is rounded under PrecisionContext.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using PeterO.Numbers;
using ZetaModelChecker.DecisionDiagrams.MDD;

namespace WELSATRO.Analysis.PetriNet.HighPrecision
{
    public class AbsorptionRateVectorComposerOfHighPrecision : AbstractAlgorithm
    {
        [InputAttribute]
        public EContext PrecisionContext { get; set; }
        [DependencyAttribute]
        public IBufferProvider OutputBufferProvider { get; set; }
        [InputAttribute]
        public ITransitionRateProvider<EFloat> TransitionRateProvider { get; set; }
        [InputAttribute]
        public IIndependentLocalStateTransitions LocalStateTransitions { get; set; }
        [InputAttribute]
        public ISymbolicStateSpace StateSpace { get; set; }
        /// <summary>
        /// Defaults to one, so rates are used unscaled unless ScaleFactor is set.
        /// </summary>
        private EFloat scaleFactor = EFloat.One;
        [InputAttribute]
        public EFloat ScaleFactor { get { return scaleFactor; } set { scaleFactor = value; } }
        [InputAttribute]
        public MDDGraph ConstraintMddGraph { get; set; }
        [InputAttribute]
        public ZetaModelChecker.DecisionDiagrams.DD.DDNode<MDDEdge> ConstraintMddRoot { get; set; }
        [InputAttribute(MutableDataRequested = true)]
        [OptionalAttribute]
        public IVector<EFloat> TargetVector { get; set; }
        /// <summary>
        /// Returns the same vector object as TargetVector, so the result is written in place into a
        /// supplied vector.
        /// </summary>
        [OutputAttribute]
        [InPlaceAttribute("TargetVector")]
        public IVector<EFloat> AbsorptionRateVector { get { return TargetVector; } }

        protected override void DoExecute()
        {
            // With no supplied vector, a fresh buffer comes from OutputBufferProvider; a supplied
            // one is cleared to the state space size so its earlier contents never add to the
            // sums.
            if (TargetVector == null)
            {
                TargetVector = OutputBufferProvider.GetVector<EFloat>(StateSpace.Size);
            }
            else
            {
                TargetVector.Clear(StateSpace.Size);
            }

            // The MDD-constrained guide is built once and shared by every transition.
            var fullStateSpace = SymbolicStateSpaceIteratorGuides.MddConstrained(ConstraintMddGraph, ConstraintMddRoot);
            for (int i = 0; i < LocalStateTransitions.TransitionCount; i++)
            {
                CancellationToken.ThrowIfCancellationRequested();
                // Reports the fraction of transitions finished before this one, e.g. 2 of 8
                // reports 0.25.
                ProgressReporter.ReportPercentage((double)i / LocalStateTransitions.TransitionCount);
                AggregateTransitionRates(i, fullStateSpace);
            }
        }

        private void AggregateTransitionRates(int transitionId, ISymbolicStateSpaceIteratorGuide targetStateGuide)
        {
            // Transitions the provider marks as irrelevant contribute nothing.
            if (!TransitionRateProvider.IsTransitionRelevant(transitionId))
            {
                return;
            }
            // The rate is scaled once per transition, outside the state loop, with rounding under
            // PrecisionContext.
            var rate = TransitionRateProvider[transitionId].Multiply(scaleFactor, PrecisionContext);
            var sourceStateConstrainedGuide = SymbolicStateSpaceIteratorGuides.TargetState(LocalStateTransitions, transitionId, targetStateGuide);
            var sourceStateIterator = StateSpace.CreateIterator(sourceStateConstrainedGuide);
            while (sourceStateIterator.MoveNext())
            {
                // A state yielded for several transitions accumulates each of their rates, e.g.
                // rates 0.5 and 1.5 give 2.0.
                AbsorptionRateVector[sourceStateIterator.CurrentValue] = AbsorptionRateVector[sourceStateIterator.CurrentValue].Add(rate, PrecisionContext);
            }
        }
    }
}
