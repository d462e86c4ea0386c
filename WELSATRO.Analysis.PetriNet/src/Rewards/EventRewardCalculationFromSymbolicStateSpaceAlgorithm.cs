/*
 * Sums an event-based reward over a symbolic state space, and optionally its derivatives for named
 * sensitivity variables. It works through each selected transition of the configuration. For each
 * one it takes the cached source and target MDDs and builds a guide from the source MDD. It builds
 * a second guide from the transition's local state transitions and the target MDD. A composite of
 * the two steers a single iterator. At each visited state it evaluates the cached lambda and
 * weights the result by the input vector entry for that state. Reward and RewardDerivates are
 * reset at the start of every DoExecute.
 */
using System;
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;

namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public class EventRewardCalculationFromSymbolicStateSpaceAlgorithm: AbstractAlgorithm
    {
        [Input]
        public EventBasedRewardConfiguration EventRewardConfiguration
        {
            get;
            set;
        }

        [Input]
        public INamedElements TransitionIdAndIndexMapping
        {
            get;
            set;
        }       

        [Input]
        public ISymbolicStateSpace SymbolicStateSpace
        {
            get;
            set;
        }

        [Input]
        public IIndependentLocalStateTransitions LocalStateTransitions
        {
            get;
            set;
        }

        [Input]
        public EventMddAndExpressionCache Cache
        {
            get;
            set;
        }

        [Input]
        public IVector<Double> InputVector
        {
            get;
            set;
        }

        [Input]
        [Optional]
        public HashSet<string> SensitivityVariables
        {
            get;
            set;
        }

        [Output]
        public Dictionary<string, double> RewardDerivates
        {
            get;
            private set;
        }

        [Output]
        public double Reward
        {
            get;
            private set;
        }

        protected override void DoExecute()
        {
            // Both outputs start at zero on each run. There is one entry per sensitivity variable,
            // so the += below always finds its key.
            RewardDerivates = new Dictionary<string, double>();
            if (SensitivityVariables != null)
            {
                foreach (var derivate in SensitivityVariables)
                {
                    RewardDerivates.Add(derivate, 0);
                }
            }
            Reward = 0;

            this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Symbolic event reward calculation for configuration '{0}'"
                , EventRewardConfiguration.ConfigurationName);

            // The cache is indexed first by configuration name, then by event id.
            var currentMddOfConfiguration = Cache[EventRewardConfiguration.ConfigurationName];

            foreach (var eventId in EventRewardConfiguration.SelectedTransitionIds)
            {
                var currentMdd = currentMddOfConfiguration[eventId];

                var sourceIteratorGuide = SymbolicStateSpaceIteratorGuides.MddConstrained(
                    currentMdd.SourceMddGraph,
                    currentMdd.SourceMddRoot
                    );

                var targetIteratorGuide = SymbolicStateSpaceIteratorGuides.MddConstrained(
                    currentMdd.TargetMddGraph,
                    currentMdd.TargetMddRoot
                    );

                // The transition's index is looked up by its id. The guide built from it is joined
                // with the source-MDD guide in the composite below.
                var enabledIteratorGuide = SymbolicStateSpaceIteratorGuides.TargetState(
                    LocalStateTransitions,
                    this.TransitionIdAndIndexMapping[eventId],
                    targetIteratorGuide
                    );

                var compositIteratorGuide = SymbolicStateSpaceIteratorGuides.Composit(
                    new ISymbolicStateSpaceIteratorGuide[] { sourceIteratorGuide, enabledIteratorGuide }
                );

                var iterator = this.SymbolicStateSpace.CreateIterator(compositIteratorGuide);

                while (iterator.MoveNext())
                {
                    // If the lambda yields 2.0 at this state and InputVector holds 0.25 there, 0.5
                    // is added. The derivative loop then evaluates the per-variable lambdas at the
                    // same iterator position.
                    Reward += CalculateReward(currentMdd.BasicFunction, iterator);                 
                    if (SensitivityVariables != null)
                    {
                        foreach (string derivate in SensitivityVariables)
                        {                            
                            // FunctionsForDerivates needs an entry for every sensitivity variable.
                            RewardDerivates[derivate] += CalculateReward(currentMdd.FunctionsForDerivates[derivate], iterator);
                        }
                    }
                }                
            }
        }

        /// <summary>
        /// Evaluates one lambda at the iterator's current state. The updater turns the state's
        /// Indices into event and rate arrays, the lambda maps them to a value, and that value is
        /// scaled by the input vector entry at CurrentValue.
        /// </summary>
        private double CalculateReward(LambdaAndUpdater lambda, ISymbolicStateSpaceIterator iterator)
        {
            int[] events;
            double[] rates;
            lambda.ParameterUpdater.UpdateParameter(iterator.Indices, out events, out rates);
            return lambda.LambdaFunction(events, rates) * this.InputVector[iterator.CurrentValue];
        }
    }
}
