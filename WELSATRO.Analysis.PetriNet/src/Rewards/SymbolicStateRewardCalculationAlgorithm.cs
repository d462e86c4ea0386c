/*
 * Computes the state-based reward of one configuration from a vector indexed by state. CTL-based
 * and place-rate parts come from cached pairs of MDD and reward function: each state inside an MDD
 * adds its function value times its vector entry. Transition impulse rewards add, for each state
 * where the transition is enabled, its rate times its scale factor times the vector entry.
 * Derivatives per sensitivity variable follow both paths, using derivative functions and
 * per-variable rate providers.
 */
using System;
using System.Collections.Generic;
using PetriNetBase;
using System.Threading;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;


namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public class SymbolicStateRewardCalculationAlgorithm : AbstractAlgorithm
    {
        [InputAttribute]
        public StateBasedRewardConfiguration RewardConfiguration { get; set; }

        [InputAttribute]
        public INamedElements TransitionIdAndIndexMapping { get; set; }

        [InputAttribute]
        public ITransitionRateProvider TransitionRateProvider { get; set; }

        [InputAttribute]
        public Dictionary<string, ITransitionRateProvider> DerivateTransitionRateProviders { get; set; }

        [InputAttribute]
        public ISymbolicStateSpace SymbolicStateSpace { get; set; }

        [InputAttribute]
        public IIndependentLocalStateTransitions LocalStateTransitions { get; set; }

        [InputAttribute]
        public StateMddAndExpressionCache Cache { get; set; }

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
            // Every variable starts at 0 so both derivative paths can add with +=.
            RewardDerivates = new Dictionary<string, double>();
            if (SensitivityVariables != null)
            {
                foreach (string derivate in SensitivityVariables)
                {
                    RewardDerivates.Add(derivate, 0);
                }
            }

            Reward = 0;

            ProgressReporter.ReportMessage(ReportMessageLevel.Progress, "Symbolic state reward calculation for configuration '{0}'", RewardConfiguration.ConfigurationName);
            // The cache is consulted only when CTL-based or place-rate rewards exist; impulse
            // rewards never need it.
            if (RewardConfiguration.CtlBasedRewards.Count > 0 || RewardConfiguration.PlaceRateRewards.Count > 0)
            {

                List<MddAndExpressionPair> ctlMdds = Cache[RewardConfiguration.ConfigurationName];

                // A null list means nothing was cached under this configuration name.
                if (ctlMdds == null)
                {
                    throw new InvalidOperationException("MDDs for reward calculation not found in cache");
                }

                // Cancellation is checked before each MDD pair and each impulse reward, not per
                // visited state.
                CancellationToken.ThrowIfCancellationRequested();
                ProgressReporter.ReportMessage(ReportMessageLevel.Progress, "Calculating reward from CTL MDDs...");

                foreach (MddAndExpressionPair pair in ctlMdds)
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    ISymbolicStateSpaceIterator iterator = SymbolicStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.MddConstrained(pair.MddGraph, pair.MddRoot));
                    while (iterator.MoveNext())
                    {
                        LambdaAndUpdater lambda = pair.BasicFunction;
                        int[] indices;
                        double[] lambdaConstants;
                        lambda.ParameterUpdater.UpdateParameter(iterator.Indices, out indices, out lambdaConstants);

                        double rewardFromPlaces = lambda.LambdaFunction(indices, lambdaConstants);

                        // For example, a function value of 3 at an entry of 0.1 adds 0.3.
                        Reward += rewardFromPlaces * InputVector[iterator.CurrentValue];

                        if (SensitivityVariables != null)
                        {
                            foreach (string sensitivityVariable in SensitivityVariables)
                            {
                                // The helper adds straight into RewardDerivates and needs a
                                // derivative function for every sensitivity variable in each pair.
                                CalculateReward(pair, iterator, sensitivityVariable);
                            }
                        }
                    }
                }
            }

            ProgressReporter.ReportMessage(ReportMessageLevel.Progress, "Calculating reward from enabled transitions...");
            // Runs for every configuration, whether or not the MDD block ran.
            foreach (SimpleElementReward reward in RewardConfiguration.TransitionImpulseRewards)
            {
                CancellationToken.ThrowIfCancellationRequested();

                // The mapping gives the transition index that the enabled-state guide expects.
                int currentIndex = TransitionIdAndIndexMapping[reward.ElementId];
                // The guide limits iteration to states in which the transition with this index is
                // enabled.
                var iterator = SymbolicStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.TransitionIsEnabled(LocalStateTransitions, currentIndex));
                while (iterator.MoveNext())
                {
                    // Rate times scale factor times vector entry: rate 3, scale 2 and entry 0.1
                    // add 0.6.
                    Reward += TransitionRateProvider[reward.ElementId] * reward.ScaleFactor * InputVector[iterator.CurrentValue];

                    if (SensitivityVariables != null)
                    {
                        foreach (string sensitivityVariable in SensitivityVariables)
                        {
                            // Each variable needs its own rate provider keyed by that variable,
                            // whose rate replaces the plain rate in the same product.
                            RewardDerivates[sensitivityVariable] += DerivateTransitionRateProviders[sensitivityVariable][reward.ElementId] * reward.ScaleFactor * InputVector[iterator.CurrentValue];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same computation as the reward step in the MDD loop, but with the pair's function for
        /// one variable, added to that variable's derivative.
        /// </summary>
        private void CalculateReward(MddAndExpressionPair pair, ISymbolicStateSpaceIterator iterator, string derivate)
        {
            int[] indices;
            double[] lambdaConstants;
            LambdaAndUpdater lambda = pair.FunctionsForDerivates[derivate];
            lambda.ParameterUpdater.UpdateParameter(iterator.Indices, out indices, out lambdaConstants);

            double rewardFromPlaces = lambda.LambdaFunction(indices, lambdaConstants);

            RewardDerivates[derivate] += rewardFromPlaces * InputVector[iterator.CurrentValue];
        }
    }
}
