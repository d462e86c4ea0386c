/*
 * Builds a per-state vector by adding each relevant transition's scaled rate to every state
 * yielded by a guide that combines that transition with the states selected by the constraint MDD.
 * DoExecute first prepares the output buffer at the state-space size. It then builds the
 * constrained guide once and runs AggregateTransitionRates for each transition index in order,
 * checking for cancellation and reporting progress between transitions. The output property
 * returns TargetVector itself, so the result is written into the caller's vector when one is
 * supplied.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;

namespace WELSATRO.Analysis.PetriNet.GeneratorComposer
{
	/// <summary>
	/// Computes the absorption rate vector v = BM where
	///  - B is the Boolean vector satisfying a given state constraint, expressed with a (multi-valued) decision diagram (selects prescribed states)
	///  - M is a matrix described by Kronecker operators (acts like a transition relation)
	/// </summary>
	public class AbsorptionRateVectorComposer : AbstractAlgorithm
	{
		/// <summary>
		/// Multiplies every transition rate before it is added; the default of 1 leaves rates
		/// unchanged.
		/// </summary>
		private double scaleFactor = 1d;

		[DependencyAttribute]
		public IBufferProvider OutputBufferProvider { get; set; }

		[InputAttribute]
		public ITransitionRateProvider<double> TransitionRateProvider { get; set; }

		[InputAttribute]
		public IIndependentLocalStateTransitions LocalStateTransitions { get; set; }

		[InputAttribute]
		public ISymbolicStateSpace StateSpace { get; set; }

		[InputAttribute]
		public MDDGraph ConstraintMddGraph { get; set; }

		[InputAttribute]
		public DDNode<MDDEdge> ConstraintMddRoot { get; set; }

		[InputAttribute]
		public double ScaleFactor
		{
			get { return scaleFactor; }
			set { scaleFactor = value; }
		}

		[InputAttribute(MutableDataRequested = true)]
		[OptionalAttribute]
		public IVector<double> TargetVector { get; set; }

		[OutputAttribute]
		[InPlace("TargetVector")]
		public IVector<double> AbsorptionRateVector
		{
			get { return TargetVector; }
		}

		protected override void DoExecute()
		{
			// A new buffer is requested only when no vector was supplied. A reused vector is
			// cleared to the state-space size, because the loop below only adds (+=) and would
			// otherwise pile onto earlier contents.
			if (TargetVector == null)
			{
				TargetVector = OutputBufferProvider.GetVector<double>(StateSpace.Size);
			}
			else
			{
				TargetVector.Clear(StateSpace.Size);
			}

			// This guide is built once and shared by every transition's target-state guide.
			var targetStateGuide = SymbolicStateSpaceIteratorGuides.MddConstrained(ConstraintMddGraph, ConstraintMddRoot);
			for (var transitionId = 0; transitionId < LocalStateTransitions.TransitionCount; transitionId++)
			{
				CancellationToken.ThrowIfCancellationRequested();
				// Reports the fraction of transitions already processed, e.g. 5 of 20 gives 0.25;
				// the last value reported is (n-1)/n, not 1.
				ProgressReporter.ReportPercentage((double)transitionId / LocalStateTransitions.TransitionCount);
				AggregateTransitionRates(transitionId, targetStateGuide);
			}
		}
		
		private void AggregateTransitionRates(int transitionId, ISymbolicStateSpaceIteratorGuide targetStateGuide)
		{
			// Transitions the provider marks as irrelevant add nothing and are skipped before any
			// state iteration.
			var isTransitionRelevant = TransitionRateProvider.IsTransitionRelevant(transitionId);

			if (!isTransitionRelevant)
			{
				return;
			}

			// For example, a rate of 2.0 with a scale factor of 0.5 adds 1.0 to each reached
			// state.
			var rate = TransitionRateProvider[transitionId] * scaleFactor;

			var resultStateGuide = SymbolicStateSpaceIteratorGuides.TargetState(LocalStateTransitions, transitionId, targetStateGuide);

			var resultStateIterator = StateSpace.CreateIterator(resultStateGuide);

			while (resultStateIterator.MoveNext())
			{
				// The += sums contributions when several transitions reach the same state index.
				AbsorptionRateVector[resultStateIterator.CurrentValue] += rate;
			}
		}
	}
}
