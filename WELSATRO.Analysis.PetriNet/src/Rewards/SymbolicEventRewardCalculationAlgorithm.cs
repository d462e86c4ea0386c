/*
 * Computes the event reward of one configuration by summing over its selected transitions. For
 * each transition, the iterator is driven by the cached source MDD combined with a guide built
 * from the target MDD and that transition's local state changes. Each visited state adds the
 * cached reward function's value times that state's input vector entry. When sensitivity variables
 * are given, derivative sums are accumulated the same way. Reward and RewardDerivates are rebuilt
 * from zero on every run.
 */
using PetriNetBase;
using System;
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;

namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public class SymbolicEventRewardCalculationAlgorithm : AbstractAlgorithm
    {
        [InputAttribute]
        public EventBasedRewardConfiguration EventRewardConfiguration { get; set; }

        [InputAttribute]
        public INamedElements TransitionIdAndIndexMapping { get; set; }

        [InputAttribute]
        public ISymbolicStateSpace SymbolicStateSpace { get; set; }

        [InputAttribute]
        public IIndependentLocalStateTransitions LocalStateTransitions { get; set; }

        [InputAttribute]
        public EventMddAndExpressionCache Cache { get; set; }

        [InputAttribute]
        public IVector<double> InputVector { get; set; }

        [InputAttribute]
        [Optional]
        public HashSet<string> SensitivityVariables { get; set; }

        [OutputAttribute]
        public Dictionary<string, double> RewardDerivates { get; private set; }

        [OutputAttribute]
        public double Reward { get; private set; }

        protected override void DoExecute()
        {
            // Every sensitivity variable starts at 0 so the += below never meets a missing key.
            RewardDerivates = new Dictionary<string, double>();
            if (SensitivityVariables != null)
            {
                foreach (string derivate in SensitivityVariables)
                {
                    RewardDerivates.Add(derivate, 0);
                }
            }

            Reward = 0;

            ProgressReporter.ReportMessage(ReportMessageLevel.Progress, "Symbolic event reward calculation for configuration '{0}'", EventRewardConfiguration.ConfigurationName);

            Dictionary<string, EventMddAndExpressionPair> eventMdds = Cache[EventRewardConfiguration.ConfigurationName];

            foreach (string SelectedEvents in EventRewardConfiguration.SelectedTransitionIds)
            {
                // eventMdds is keyed by transition ID, so every selected ID needs an entry or the
                // indexer throws KeyNotFoundException.
                EventMddAndExpressionPair eventMdd = eventMdds[SelectedEvents];

                ISymbolicStateSpaceIteratorGuide constrainedSourceStates = SymbolicStateSpaceIteratorGuides.MddConstrained(eventMdd.SourceMddGraph, eventMdd.SourceMddRoot);
                ISymbolicStateSpaceIteratorGuide constrainedTargetStates = SymbolicStateSpaceIteratorGuides.MddConstrained(eventMdd.TargetMddGraph, eventMdd.TargetMddRoot);
                // The transition index comes from the ID mapping; Composit then joins this guide
                // with the source constraint, and the iterator is driven by that combination.
                ISymbolicStateSpaceIteratorGuide possibleFollowerStates = SymbolicStateSpaceIteratorGuides.TargetState(LocalStateTransitions, TransitionIdAndIndexMapping[SelectedEvents], constrainedTargetStates);

                ISymbolicStateSpaceIteratorGuide eventIteratorGuide = SymbolicStateSpaceIteratorGuides.Composit(constrainedSourceStates, possibleFollowerStates);

                ISymbolicStateSpaceIterator eventIterator = SymbolicStateSpace.CreateIterator(eventIteratorGuide);

                // Each step exposes the current state's local indices and its position in
                // InputVector.
                while (eventIterator.MoveNext())
                {
                    Reward += CalculateReward(eventMdd.BasicFunction, eventIterator);

                    if (SensitivityVariables != null)
                    {
                        foreach (string sensitivityVariable in SensitivityVariables)
                        {
                            // Uses the same state as the reward but the variable's own function;
                            // FunctionsForDerivates must contain every sensitivity variable.
                            RewardDerivates[sensitivityVariable] += CalculateReward(eventMdd.FunctionsForDerivates[sensitivityVariable], eventIterator);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ParameterUpdater turns the state's indices into the lambda's arguments and constants,
        /// and the lambda's value is weighted by the input vector entry; a value of 2 at an entry
        /// of 0.25 adds 0.5.
        /// </summary>
        private double CalculateReward(LambdaAndUpdater lambda, ISymbolicStateSpaceIterator iterator)
        {
            int[] indices;
            double[] lambdaConstants;
            lambda.ParameterUpdater.UpdateParameter(iterator.Indices, out indices, out lambdaConstants);

            double rewardFromPlaces = lambda.LambdaFunction(indices, lambdaConstants);

            return rewardFromPlaces * InputVector[iterator.CurrentValue];
        }
    }
}
