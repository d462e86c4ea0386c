/*
 * Sums a state-based reward over a symbolic state space in two passes, and optionally its
 * derivatives for named sensitivity variables. The first pass runs only when the configuration has
 * CTL-based or place-rate rewards. It walks every cached MDD of the configuration, evaluates each
 * pair's lambda at every state the MDD admits and weights the result by the input vector. The
 * second pass handles each transition impulse reward. It visits the states where that transition
 * is enabled and adds the transition's rate times its scale factor times the input vector entry.
 * Derivatives follow the same paths, using per-variable lambdas in the first pass and per-variable
 * rate providers in the second. Cancellation is checked before each MDD and before each
 * transition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;

namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public class StateRewardCalculationFromSymbolicStateSpaceAlgorithm: AbstractAlgorithm
    {
        [Input]
        public StateBasedRewardConfiguration RewardConfiguration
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
        public ITransitionRateProvider<double> TransitionRateProvider
        {
            get;
            set;
        }

        [Input]
        public Dictionary<string, ITransitionRateProvider<double>> DerivateTransitionRateProviders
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
        public StateMddAndExpressionCache Cache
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
            // Outputs are reset on each run, with one zero entry per sensitivity variable so the
            // += updates always find their key.
            RewardDerivates = new Dictionary<string, double>();
            if (SensitivityVariables != null)
            {
                foreach (var derivate in SensitivityVariables)
                {
                    RewardDerivates.Add(derivate, 0);
                }
            }
            Reward = 0;

            this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Symbolic state reward calculation for configuration '{0}'",
                this.RewardConfiguration.ConfigurationName);

            // The cache is not consulted at all when there are neither CTL nor place-rate rewards.
            // A configuration with only impulse rewards therefore needs no cache entry.
            if (RewardConfiguration.CtlBasedRewards.Count > 0 || RewardConfiguration.PlaceRateRewards.Count > 0)
            {
                List<MddAndExpressionPair> currentMddsOfConfiguration = Cache[RewardConfiguration.ConfigurationName];
                // A missing entry becomes an explicit error here instead of a
                // NullReferenceException inside the loop.
                if (currentMddsOfConfiguration == null)
                {
                    throw new InvalidOperationException("MDDs for reward calculation not found in cache");
                }

                this.CancellationToken.ThrowIfCancellationRequested();

                this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Calculating reward from CTL MDDs...");

                foreach (var mddPair in currentMddsOfConfiguration)
                {
                    this.CancellationToken.ThrowIfCancellationRequested();

                    // Each MDD gets its own iterator. A state admitted by two MDDs therefore
                    // contributes once for each of them.
                    var iterator = SymbolicStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.MddConstrained(mddPair.MddGraph, mddPair.MddRoot));

                    while (iterator.MoveNext())
                    {
                        var function = mddPair.BasicFunction;
                        int[] events;
                        double[] rates;
                        // This is the same evaluation as the CalculateReward helper, but it uses
                        // BasicFunction and adds to Reward instead of a derivative entry.
                        function.ParameterUpdater.UpdateParameter(iterator.Indices, out events, out rates);
                        double resultOfLambdaFunction = function.LambdaFunction(events, rates);
                        Reward += resultOfLambdaFunction * this.InputVector[iterator.CurrentValue];
                        if (SensitivityVariables != null)
                        {
                            foreach (string derivate in SensitivityVariables)
                            {
                                // Each call adds straight into RewardDerivates, so the order of
                                // the variables does not change the sums.
                                CalculateReward(mddPair, iterator, derivate);
                            }
                        }
                    }
                }
            }

            this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Calculating reward from enabled transitions...");

            foreach (var transitionReward in RewardConfiguration.TransitionImpulseRewards)
            {
                this.CancellationToken.ThrowIfCancellationRequested();

                // Converts the reward's element id into the transition index that the
                // enabled-transition guide expects.
                int transitionIndex = this.TransitionIdAndIndexMapping[transitionReward.ElementId];
                var iterator = this.SymbolicStateSpace
                    .CreateIterator(SymbolicStateSpaceIteratorGuides.TransitionIsEnabled(this.LocalStateTransitions, transitionIndex))
                    ;
                while (iterator.MoveNext())
                {
                    // The rate is the same at every state; only the input entry changes. For
                    // example, rate 4.0, ScaleFactor 0.5 and an input entry of 0.1 add 0.2.
                    Reward += this.TransitionRateProvider[transitionReward.ElementId] * transitionReward.ScaleFactor * this.InputVector[iterator.CurrentValue];
                    
                    if (SensitivityVariables != null)
                    {
                        foreach (string derivate in SensitivityVariables)
                        {
                            // DerivateTransitionRateProviders needs a provider for every
                            // sensitivity variable. It is only read when SensitivityVariables is
                            // set.
                            RewardDerivates[derivate] += DerivateTransitionRateProviders[derivate][transitionReward.ElementId] * transitionReward.ScaleFactor
                                * this.InputVector[iterator.CurrentValue];
                        }
                    }                    
                }
            }
        }

        /// <summary>
        /// Evaluates the pair's lambda for one sensitivity variable at the iterator's current state
        /// and adds the result, weighted by the input vector entry, to that variable's derivative.
        /// </summary>
        private void CalculateReward(MddAndExpressionPair pair, ISymbolicStateSpaceIterator iterator, string derivate)
        {
            var function = pair.FunctionsForDerivates[derivate];
            int[] events;
            double[] rates;
            function.ParameterUpdater.UpdateParameter(iterator.Indices, out events, out rates);
            double resultOfLambdaFunction = function.LambdaFunction(events, rates);
            RewardDerivates[derivate] += resultOfLambdaFunction * this.InputVector[iterator.CurrentValue];
        }
    }
}
