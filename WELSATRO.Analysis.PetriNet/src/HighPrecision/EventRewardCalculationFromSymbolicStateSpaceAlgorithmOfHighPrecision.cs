/*
 * Accumulates an event-based reward with arbitrary-precision arithmetic. For each selected
 * transition it walks only those states of the symbolic state space admitted by two guides working
 * together: one built from the source MDD, and one built from the transition's index and the
 * target MDD. Each visited state adds the transition's function value, weighted by the input
 * vector entry for that state. When sensitivity variables are given, the same walk also sums
 * per-variable derivative functions. DoExecute drives the iteration, and CalculateReward evaluates
 * one function at the iterator's current position.
 */
using System;
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using PeterO.Numbers;

namespace WELSATRO.Analysis.PetriNet.HighPrecision
{
    public class EventRewardCalculationFromSymbolicStateSpaceAlgorithmOfHighPrecision : AbstractAlgorithm
    {
        [Input]
        public EventBasedRewardConfiguration EventRewardConfiguration { get; set; }

        [Input]
        public EContext PrecisionContext { get; set; }

        [Input]
        public INamedElements TransitionIdAndIndexMapping { get; set; }

        [Input]
        public ISymbolicStateSpace SymbolicStateSpace { get; set; }

        [Input]
        public IIndependentLocalStateTransitions LocalStateTransitions { get; set; }

        [Input]
        public EventMddAndExpressionCache Cache { get; set; }

        [Input]
        public IVector<EFloat> InputVector { get; set; }

        [Input]
        [Optional]
        public HashSet<String> SensitivityVariables { get; set; }

        [Output]
        public Dictionary<String, EFloat> RewardDerivates { get; private set; }

        [Output]
        public EFloat Reward { get; private set; }

        protected override void DoExecute()
        {
            // Recreated on every run so that sums never carry over between executions; without
            // sensitivity variables it stays empty.
            RewardDerivates = new Dictionary<String, EFloat>();

            if (SensitivityVariables != null)
            {
                foreach (String name in SensitivityVariables)
                {
                    RewardDerivates.Add(name, EFloat.Zero);
                }
            }

            Reward = EFloat.Zero;

            ProgressReporter.ReportMessage(ReportMessageLevel.Details,
                "Symbolic event reward calculation for configuration '{0}'",
                EventRewardConfiguration.ConfigurationName);
            
            // Precomputed functions are looked up first by configuration name here, then by
            // transition id inside the loop.
            var EventToFunctionsMap = Cache[EventRewardConfiguration.ConfigurationName];
            foreach (String transitionId in EventRewardConfiguration.SelectedTransitionIds)
            {
                var functions = EventToFunctionsMap[transitionId];

                ISymbolicStateSpaceIteratorGuide sourceMarkingsGuide = SymbolicStateSpaceIteratorGuides.MddConstrained(functions.SourceMddGraph, functions.SourceMddRoot);
                ISymbolicStateSpaceIteratorGuide targetMarkingsGuide = SymbolicStateSpaceIteratorGuides.MddConstrained(functions.TargetMddGraph, functions.TargetMddRoot);

                ISymbolicStateSpaceIteratorGuide eventCausesTransitionGuide = SymbolicStateSpaceIteratorGuides.TargetState(LocalStateTransitions, TransitionIdAndIndexMapping[transitionId], targetMarkingsGuide);
                // The iterator is steered by both constraints at once, the source-marking guide
                // and the guide for the transition's target.
                ISymbolicStateSpaceIteratorGuide iteratorGuide = SymbolicStateSpaceIteratorGuides.Composit(sourceMarkingsGuide, eventCausesTransitionGuide);

                ISymbolicStateSpaceIterator symStateSpaceIterator = SymbolicStateSpace.CreateIterator(iteratorGuide);
                while (symStateSpaceIterator.MoveNext())
                {
					// Every addition is rounded to PrecisionContext, so the final sum depends on
					// the order in which states are visited.
					Reward = Reward.Add(CalculateReward(functions.BasicFunction, symStateSpaceIterator), PrecisionContext);
					if (SensitivityVariables != null)
					{
						foreach (String name in SensitivityVariables)
						{
							// Derivatives are summed over exactly the same states as the reward,
							// so FunctionsForDerivates needs an entry for every sensitivity
							// variable.
							RewardDerivates[name] = RewardDerivates[name].Add(CalculateReward(functions.FunctionsForDerivates[name], symStateSpaceIterator), PrecisionContext);
						}
					}
                }
            }
        }

		/// <summary>
		/// The updater turns the iterator's Indices into parameter ids and values, and the lambda
		/// is evaluated in double precision. That result is converted to EFloat and multiplied by
		/// the input vector entry at CurrentValue. For example, a lambda value of 0.5 with a vector
		/// entry of 4 contributes 2.
		/// </summary>
		private EFloat CalculateReward(LambdaAndUpdater lambda, ISymbolicStateSpaceIterator iterator)
        {
            int[] parameterIds;
            double[] parameterValues;
            lambda.ParameterUpdater.UpdateParameter(iterator.Indices, out parameterIds, out parameterValues);
            return EFloat.FromDouble(lambda.LambdaFunction(parameterIds, parameterValues)).Multiply(InputVector[iterator.CurrentValue], PrecisionContext);
        }
	}
}
