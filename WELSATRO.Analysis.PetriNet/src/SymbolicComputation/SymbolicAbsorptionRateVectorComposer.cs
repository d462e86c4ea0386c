/*
 * Builds a symbolic vector indexed by state, where each entry sums the optionally scaled rates of
 * every relevant transition whose target-state iteration, bounded by the constraint MDD, yields
 * that state. DoExecute zeroes the vector and builds one MDD-constrained guide. It then passes
 * that guide to AggregateTransitionRates for each transition index, which wraps it in that
 * transition's target-state guide and adds the rate at each state index the iterator yields.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using WELSATRO.Analysis.Common.PetriNet;
using ZetaModelChecker.TemporalLogics.Arithmetic;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using ZetaModelChecker.DecisionDiagrams.MDD;
using ZetaModelChecker.DecisionDiagrams.DD;

namespace WELSATRO.Analysis.PetriNet.SymbolicComputation
{
	public class SymbolicAbsorptionRateVectorComposer : AbstractAlgorithm
	{
    	[Input]
		public ITransitionRateProvider<Expression> TransitionRateProvider { get; set; }

		[Input]
		public IConstantProvider Constants { get; set; }

		[Input]
		public IIndependentLocalStateTransitions LocalStateTransitions { get; set; }

		[Input]
		public ISymbolicStateSpace StateSpace { get; set; }

  		[Input]
  		public MDDGraph ConstraintMddGraph { get; set; }

  		[Input]
  		public DDNode<MDDEdge> ConstraintMddRoot { get; set; }

    	/// <summary>
    	/// Defaults to 1.0, which AggregateTransitionRates treats as no scaling.
    	/// </summary>
    	double scaleFactor = 1.0;
    	[Input]
		public double ScaleFactor
    	{
			get { return scaleFactor; }
			set { scaleFactor = value; }
    	}

        /// <summary>
        /// When supplied, this vector is overwritten and becomes the output; every index below
        /// StateSpace.Size is reset to zero and then accumulated into.
        /// </summary>
        [Input(MutableDataRequested=true)]
        [Optional]
        public IVector<Expression> TargetVector { get; set; }

		[Output]
        [InPlace("TargetVector")]
        public IVector<Expression> AbsorptionRateVector { get { return TargetVector; } }

		protected override void DoExecute()
		{
			Expression zero = Constants.Zero();

        	if (TargetVector == null)
        	{
				TargetVector = Vectors.NewArray(StateSpace.Size, zero);
        	}
        	else
        	{
            	for (long i = 0; i < StateSpace.Size; i++)
            	{
					TargetVector[i] = zero;
				}
			}

        	var sourceStateGuide = SymbolicStateSpaceIteratorGuides.MddConstrained(
                ConstraintMddGraph, ConstraintMddRoot);

			for (int i = 0; i < LocalStateTransitions.TransitionCount; i++)
			{
                CancellationToken.ThrowIfCancellationRequested();
                // Reports i / TransitionCount before each transition, so with 4 transitions the
                // reported values are 0, 0.25, 0.5 and 0.75.
                ProgressReporter.ReportPercentage((double) i / LocalStateTransitions.TransitionCount);

				AggregateTransitionRates(i, sourceStateGuide);
			}
        }

		void AggregateTransitionRates(
			int transitionId,
			ISymbolicStateSpaceIteratorGuide targetStateGuide)
		{
			if (!TransitionRateProvider.IsTransitionRelevant(transitionId)) return;

			// The multiplication is skipped only when the factor is exactly 1.0, so the rate
			// expression is used unchanged; with factor 2 and rate r the added term is r * 2.
			Expression rate = scaleFactor == 1.0
                ? TransitionRateProvider[transitionId]
                : TransitionRateProvider[transitionId] * Constants.Value(scaleFactor);
			ISymbolicStateSpaceIteratorGuide compositeTargetGuide =
				SymbolicStateSpaceIteratorGuides.TargetState(LocalStateTransitions, transitionId, targetStateGuide);

			ISymbolicStateSpaceIterator iterator = StateSpace.CreateIterator(compositeTargetGuide);
			while (iterator.MoveNext())
			{
				// Adds rather than assigns, so a state reached by several transitions gets their
				// sum: rates r0 and r1 both reaching state 5 leave entry 5 as 0 + r0 + r1.
				AbsorptionRateVector[iterator.CurrentValue] += rate;
			}
		}
	}
}
