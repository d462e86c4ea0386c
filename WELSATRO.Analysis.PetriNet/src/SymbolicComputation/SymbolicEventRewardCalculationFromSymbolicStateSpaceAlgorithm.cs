/*
 * Computes an event reward as one symbolic sum over selected transitions and states. Two CTL
 * evaluations give source states (those satisfying the source formula with a successor satisfying
 * the target formula) and target states. For each selected transition, the source guide is
 * combined with a target-state guide for that transition. For each state the combined iterator
 * yields, the place marking is rebuilt from the local markings. The transition's rate function
 * times the parsed event function is evaluated on that marking, weighted by InputVector at that
 * state, and added to Reward.
 */
using System;
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;
using ZetaModelChecker.TemporalLogics.Arithmetic;
using ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace WELSATRO.Analysis.PetriNet.SymbolicComputation
{
	public class SymbolicEventRewardCalculationFromSymbolicStateSpaceAlgorithm : AbstractAlgorithm
	{
		[Input]
		public IConstantProvider Constants { get; set; }

		[Input]
		public EventBasedRewardConfiguration EventRewardConfiguration { get; set; }

		[Input]
		public INamedElements TransitionIdAndIndexMapping { get; set; }

		[Input]
		public ISymbolicStateSpace SymbolicStateSpace { get; set; }

		[Input]
		public IIndependentLocalStateTransitions LocalStateTransitions { get; set; }

		[Input]
		public IPetriNet PetriNet { get; set; }

		[Input]
		public ILocalMarking[] LocalMarkings { get; set; }

		[Input]
        public IVector<Expression> InputVector { get; set; }

		[Input]
		[ProvidedInputs("CtlExpression")]
		public EvaluateCtlExpressionAlgorithm CtlEvaluatorAlgorithm { get; set; }

		[Input]
		public Func<string, IFunctionBuilder[], IVariableBuilder[], bool, Expression> Parse { get; set; }

    	[Output]
    	public Expression Reward { get; private set; }

		[Input]
		public Func<Expression, IReadOnlyDictionary<string, int>, Expression> Evaluate { get; set; }

		[Input]
		public Func<Expression, Expression> Reduce { get; set; }

		[Input]
		public SymbolicEvaluationPolicy Policy { get; set; }

		protected override void DoExecute()
		{
			Reward = Constants.Zero();

			ProgressReporter.ReportMessage(ReportMessageLevel.Info,
				"Symbolic event reward calculation for configuration '{0}'",
				EventRewardConfiguration.ConfigurationName);

			// compute the MDD for the global source states
			CtlEvaluatorAlgorithm.CtlExpression =
				"(" + EventRewardConfiguration.CtlSource + ") & EX(" + EventRewardConfiguration.CtlTarget + ")";
			// The evaluator is reused: its result MDD and root are read right after this run,
			// before the expression is changed for the target run.
			CtlEvaluatorAlgorithm.Execute();
			MDDGraph globalSourceMddGraph = CtlEvaluatorAlgorithm.CtlResultMdd;
			DDNode<MDDEdge> globalSourceMddRoot = CtlEvaluatorAlgorithm.CtlResultMddRoot;

			// compute the bound target MDD for the target state
			CtlEvaluatorAlgorithm.CtlExpression = EventRewardConfiguration.CtlTarget;
			CtlEvaluatorAlgorithm.Execute();
			MDDGraph globalTargetMddGraph = CtlEvaluatorAlgorithm.CtlResultMdd;
			DDNode<MDDEdge> globalTargetMddRoot = CtlEvaluatorAlgorithm.CtlResultMddRoot;

			// prepare the source state space iterator
			ISymbolicStateSpaceIteratorGuide globalSourceGuide = SymbolicStateSpaceIteratorGuides.MddConstrained(
				globalSourceMddGraph, globalSourceMddRoot);
			ISymbolicStateSpaceIteratorGuide globalTargetGuide = SymbolicStateSpaceIteratorGuides.MddConstrained(
				globalTargetMddGraph, globalTargetMddRoot);

			// parse the expression
			IFunctionBuilder[] functionBuilders = new IFunctionBuilder[ArithmeticParser.DefaultFunctionBuilders.Length + 1];
			ArithmeticParser.DefaultFunctionBuilders.CopyTo(functionBuilders, 0);
			// The event function may use the independent transition-rate extension in addition to
			// the default functions.
			functionBuilders[ArithmeticParser.DefaultFunctionBuilders.Length] =
				new IndependentTransitionRateArithmeticExtensions(PetriNet, null, true);
			Expression rateFunction = Parse(EventRewardConfiguration.Function, functionBuilders, new IVariableBuilder[0], true);

			// create marking
			Dictionary<string, int> marking = new Dictionary<string, int>(PetriNet.Places.Count);
			// Every place starts at 0; Add throws if two places share a name. The same dictionary
			// is overwritten for each state below.
			foreach (IPlace place in PetriNet.Places)
			{
				marking.Add(place.Name, 0);
			}

			// evaluate the rewards for the selected transitions
			foreach (string transitionId in EventRewardConfiguration.SelectedTransitionIds)
			{
				// The string id is turned into a transition index through
				// TransitionIdAndIndexMapping, both for this guide and for looking up the
				// transition's rate function.
				ISymbolicStateSpaceIteratorGuide targetGuide = SymbolicStateSpaceIteratorGuides.TargetState(
					LocalStateTransitions, TransitionIdAndIndexMapping[transitionId], globalTargetGuide);

				// create composite iterator guide
				ISymbolicStateSpaceIteratorGuide compositeGuide = SymbolicStateSpaceIteratorGuides.Composit(
					globalSourceGuide, targetGuide);

				// parse the rate function of the transition
				Expression compositeRewardFunction = Parse(
					PetriNet.Transitions[TransitionIdAndIndexMapping[transitionId]].RateFunction,
					new IFunctionBuilder[0], new IVariableBuilder[0], true);

				// multiply the transition rate with the reward function
				compositeRewardFunction *= rateFunction;

				// aggregate the rewards
				ISymbolicStateSpaceIterator iterator = SymbolicStateSpace.CreateIterator(compositeGuide);
				// Per state, the product of the transition's rate function and the event function
				// is evaluated on the current marking and weighted by InputVector; values 2 and 3
				// in two states with weights 0.5 and 0.1 add 0 + 2*0.5 + 3*0.1 = 1.3.
				while (iterator.MoveNext())
				{
					// Each local marking component i maps its local state index
					// iterator.Indices[i] to token counts for its own places; places covered by no
					// component keep 0.
					for (int i = 0; i < LocalMarkings.GetLength(0); i++)
					{
						foreach (int place in LocalMarkings[i].Places)
						{
							marking[PetriNet.Places[place].Name] = LocalMarkings[i].GetMarking(iterator.Indices[i], place);
						}
					}

					Expression localReward = Evaluate(compositeRewardFunction, marking);
					Reward += localReward * InputVector[iterator.CurrentValue];

					// Reducing after every state keeps the running sum from growing term by term;
					// at lower policies Reward stays an unreduced sum over all visited states.
					if(Policy>=SymbolicEvaluationPolicy.TakeCareComputation)
					{
						Reward = Reduce(Reward);
					}
				}
			}
		}
	}
}
