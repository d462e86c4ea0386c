/*
 * Computes one reward value as a symbolic sum over reachable states, weighting each state's reward
 * rate by that state's entry in InputVector. Three kinds of reward from the configuration are
 * added in turn. CTL-based rate expressions are evaluated on each state's marking, place rate
 * rewards scale with a place's token count, and transition impulse rewards cover the states where
 * a transition is enabled. States are visited with symbolic state space iterators, guided either
 * by a CTL result MDD or by an enabledness test. CtlEvaluatorAlgorithm is reused, so its
 * expression must be set and executed before each iterator is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using ZetaModelChecker.TemporalLogics.Arithmetic;
using ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace WELSATRO.Analysis.PetriNet.SymbolicComputation
{
	public class SymbolicStateRewardCalculationFromSymbolicStateSpaceAlgorithm : AbstractAlgorithm
	{
			[Input]
			public StateBasedRewardConfiguration RewardConfiguration { get; set; }

			
			[Input]
			public IConstantProvider Constants { get; set; }

			[Input]
			public Func<string, IFunctionBuilder[], IVariableBuilder[], bool, Expression> Parse { get; set; }


			[Input]
			public Func<Expression, IReadOnlyDictionary<string, int>, Expression> Evaluate { get; set; }
		
			[Input]
			public INamedElements TransitionIdAndIndexMapping { get; set; }

			[Input]
			public INamedElements PlaceIdAndIndexMapping { get; set; }

			[Input]
			public Common.PetriNet.IPetriNet PetriNet { get; set; }

			[Input]
			public ILocalMarking[] LocalMarkings { get; set; }

			[Input]
			public ITransitionRateProvider<Expression> TransitionRateProvider { get; set; }

			/// <summary>
			/// The state space interface. We need this interface instead of a concrete implementation.
			/// This allows us to handle cases when a symbolic state space is generated only on-the-fly.
			/// It also handles the cases when a symbolic state space is imported from file and encoded 
			/// as an ADD (as PNSolve does).
			/// </summary>
			[Input]
			public ISymbolicStateSpace SymbolicStateSpace { get; set; }

			/// <summary>
			/// The state space transition interface. This interface is used for transition enabledness tests.
			/// </summary>
			[Input]
			public IIndependentLocalStateTransitions LocalStateTransitions { get; set; }

			[Input]
			public IVector<Expression> InputVector { get; set; }
			
			[Input, ProvidedInputs("CtlExpression")]
			public EvaluateCtlExpressionAlgorithm CtlEvaluatorAlgorithm { get; set; }

			[Output]
			public Expression Reward { get; private set; }

			[Input]
			public SymbolicEvaluationPolicy Policy { get; set; }

			[Input]
			public Func<Expression, Expression> Reduce { get; set; }


			protected override void DoExecute()
		{
			// Reward is rebuilt from zero on every execution.
			Reward = Constants.Zero();

			ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Symbolic state reward calculation for configuration '{0}'", RewardConfiguration.ConfigurationName);

			// add the transition rate reference function to the arithmetic expression evaluators
			var functions = new IFunctionBuilder[ArithmeticParser.DefaultFunctionBuilders.Length + 1];
			ArithmeticParser.DefaultFunctionBuilders.CopyTo(functions, 0);
			functions[ArithmeticParser.DefaultFunctionBuilders.Length] = new IndependentTransitionRateArithmeticExtensions(PetriNet, null, true);

			ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating reward from CTL MDDs...");
			// One marking parameter per place name is started at zero and shared by all CTL-based
			// rewards; it is overwritten for each visited state.
			var markingParameters = new Dictionary<string, int>(PetriNet.Places.Count);
			foreach (var place in PetriNet.Places)
				markingParameters.Add(place.Name, 0);

			foreach (var ctlReward in RewardConfiguration.CtlBasedRewards)
			{
				CancellationToken.ThrowIfCancellationRequested();

				CtlEvaluatorAlgorithm.CtlExpression = ctlReward.CtlExpression;
				CtlEvaluatorAlgorithm.Execute();

				var baseExpression = Parse(ctlReward.RewardExpression, functions, null, true);
				// The iterator visits only the states in the MDD just computed for this reward's
				// CTL formula. Indices holds one local state per component, and CurrentValue is
				// the state's position in InputVector.
				var iterator = SymbolicStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.MddConstrained(CtlEvaluatorAlgorithm.CtlResultMdd, CtlEvaluatorAlgorithm.CtlResultMddRoot));
				while (iterator.MoveNext())
				{
					// Each component's local state supplies the token counts of the places that
					// component lists.
					for (var k = 0; k < LocalMarkings.GetLength(0); ++k)
					{
						foreach (var placeId in LocalMarkings[k].Places)
						{
							markingParameters[PetriNet.Places[placeId].Name] = LocalMarkings[k].GetMarking(iterator.Indices[k], placeId);
						}
					}

					// The parsed expression is evaluated against this state's marking; for
					// example, a rate of 2 in a state whose InputVector entry is p adds 2 * p to
					// Reward.
					var markingRewardRate = Evaluate(baseExpression, markingParameters);

					Reward += markingRewardRate * InputVector[iterator.CurrentValue];

					if (Policy >= SymbolicEvaluationPolicy.ReduceExpressions)
					{
						Reward = Reduce(Reward);
					}
				}
			}

			// handle place based rate rewards
			foreach (var placeReward in RewardConfiguration.PlaceRateRewards)
			{
				CancellationToken.ThrowIfCancellationRequested();

				int placeId = PlaceIdAndIndexMapping[placeReward.ElementId];
				string placeName = PetriNet.Places[placeId].Name;
				// Single throws unless exactly one component lists the place.
				var localStateIndex = Enumerable.Range(0, LocalMarkings.GetLength(0)).Single(i => LocalMarkings[i].Places.Contains(placeId));

				// Only states where the place holds tokens are visited, since states with zero
				// tokens would add nothing.
				CtlEvaluatorAlgorithm.CtlExpression = placeName + ">0";
				CtlEvaluatorAlgorithm.Execute();

				var iterator = SymbolicStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.MddConstrained(CtlEvaluatorAlgorithm.CtlResultMdd, CtlEvaluatorAlgorithm.CtlResultMddRoot));
				while (iterator.MoveNext())
				{
					var marking = LocalMarkings[localStateIndex].GetMarking(iterator.Indices[localStateIndex], placeId); 

					// With 3 tokens and a scale factor of 0.5, the state adds Value(1.5) times its
					// InputVector entry.
					Reward += Constants.Value(marking * placeReward.ScaleFactor) * InputVector[iterator.CurrentValue];

					if (Policy >= SymbolicEvaluationPolicy.ReduceExpressions)
					{
						Reward = Reduce(Reward);
					}
				}
			}

			// handle transition impulse rewards
			ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating reward from enabled transitions...");
			foreach (var transitionReward in RewardConfiguration.TransitionImpulseRewards)
			{
				CancellationToken.ThrowIfCancellationRequested();

				// The index drives the enabledness test, while the rate is looked up by the
				// element id.
				var transitionId = TransitionIdAndIndexMapping[transitionReward.ElementId];

				var iterator = SymbolicStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.TransitionIsEnabled(LocalStateTransitions, transitionId));
				while (iterator.MoveNext())
				{
					// Every state that enables the transition adds rate times scale factor times
					// its InputVector entry.
					Reward += TransitionRateProvider[transitionReward.ElementId] * Constants.Value(transitionReward.ScaleFactor) * InputVector[iterator.CurrentValue];

					if (Policy >= SymbolicEvaluationPolicy.ReduceExpressions)
					{
						Reward = Reduce(Reward);
					}
				}
			}
		}
	}
}
