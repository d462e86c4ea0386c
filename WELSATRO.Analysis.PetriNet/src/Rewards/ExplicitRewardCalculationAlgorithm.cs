/*
 * Computes one weighted reward sum over an explicitly enumerated state space, plus matching sums
 * for each sensitivity variable. DoExecute first maps the configured place and transition element
 * ids to net indices. It then builds the place-to-component map that IsTransitionEnabled also
 * reads, and walks every state the iterator yields. For each state it adds marking times scale for
 * every rewarded place and rate times scale for every enabled rewarded transition. It multiplies
 * that total by the state's InputVector entry. A configuration with CTL-based rewards is refused
 * before any state is visited.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.StateSpace;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public class ExplicitRewardCalculationAlgorithm : AbstractAlgorithm
    {
        /// <summary>
        /// Filled in DoExecute before the state loop and read by IsTransitionEnabled, which needs
        /// it to find which local marking holds a given place.
        /// </summary>
        private Dictionary<int, int> componentOfPlace;

        [Input]
        public StateBasedRewardConfiguration RewardConfiguration { get; set; }

        [Input]
        public IVector<double> InputVector { get; set; }

        [Input]
        public IExplicitStateSpaceIterator StateSpaceIterator { get; set; }

        [Input]
        public ILocalMarking[] LocalMarkings { get; set; }

        [Input]
        public IncidenceMatrix IncidenceMatrix { get; set; }

        [Input]
        public INamedElements PlaceIdAndIndexMapping { get; set; }

        [Input]
        public INamedElements TransitionIdAndIndexMapping { get; set; }

        [Input]
        public ITransitionRateProvider<double> TransitionRateProvider { get; set; }

        [Input]
        public Dictionary<string, ITransitionRateProvider<double>> DerivateTransitionRateProviders { get; set; }

        [Input]
        [Optional]
        public HashSet<string> SensitivityVariables { get; set; }

        [Input]
        public IIndependentLocalStateTransitions StateTransitions { get; set; }

        [Output]
        public double Reward { get; private set; }

        [Output]
        public Dictionary<string, double> RewardDerivates { get; private set; }

        protected override void DoExecute()
        {
            // Reused buffer for one state's derivative contributions per sensitivity variable; it
            // stays null when no sensitivity variables are given.
            Dictionary<string, double> currentTransitionDerivatives = null;
            // Empty without sensitivity variables, as the other reward calculators leave it.
            RewardDerivates = new Dictionary<string, double>();
            if (SensitivityVariables != null)
            {
                currentTransitionDerivatives = new Dictionary<string, double>(SensitivityVariables.Count);
                foreach (string s in SensitivityVariables)
                {
                    RewardDerivates.Add(s, 0.0);
                    currentTransitionDerivatives.Add(s, 0.0);
                }
            }

            Reward = 0.0;

            ProgressReporter.ReportMessage(
                ReportMessageLevel.INFO, "Explicit reward calculation for configuration '{0}'",
                RewardConfiguration.ConfigurationName);

            if (RewardConfiguration.CtlBasedRewards.Count > 0)
            {
                throw new InvalidOperationException("Can't evaluate reward with CTL expression component explicitly");
            }

            // ToDictionary throws on a repeated element id, so each place or transition may carry
            // only one reward entry; keys are net indices so the state loop can look them up
            // directly.
            Dictionary<int, double> placeRewards = RewardConfiguration.PlaceRateRewards.ToDictionary(
                k => PlaceIdAndIndexMapping[k.ElementId],
                v => (double) v.ScaleFactor);
            Dictionary<int, double> transitionRewards = RewardConfiguration.TransitionImpulseRewards.ToDictionary(
                k => TransitionIdAndIndexMapping[k.ElementId],
                v => (double) v.ScaleFactor);

            componentOfPlace = new Dictionary<int, int>();
            Dictionary<int, KeyValuePair<int, double>> placeRewardsAndComponentsAndScaling =
                new Dictionary<int, KeyValuePair<int, double>>();

            // Names of rewarded places, used below to keep only the places that carry a reward
            // while scanning the components.
            HashSet<string> placesWithRecord =
                new HashSet<string>(RewardConfiguration.PlaceRateRewards.Select(prr => prr.ElementId));
            // Each place index may belong to one component only, because Add throws on a repeat;
            // IsTransitionEnabled also needs every place with a nonzero weight to appear here.
            for (int componentIndex = 0; componentIndex < LocalMarkings.GetLength(0); componentIndex++)
            {
                foreach (int placeIndex in LocalMarkings[componentIndex].Places)
                {
                    componentOfPlace.Add(placeIndex, componentIndex);
                    if (placesWithRecord.Contains(PlaceIdAndIndexMapping[placeIndex]))
                    {
                        // Stores each rewarded place with its component and scale, so each state
                        // costs one marking lookup per rewarded place.
                        placeRewardsAndComponentsAndScaling.Add(
                            placeIndex, new KeyValuePair<int, double>(componentIndex, placeRewards[placeIndex]));
                    }
                }
            }

            ProgressReporter.ReportMessage(ReportMessageLevel.INFO, "Calculating reward...");

            // Reset so the walk begins at the iterator's start rather than wherever an earlier use
            // left it.
            StateSpaceIterator.Reset();
            while (StateSpaceIterator.MoveNext())
            {
                double stateReward = 0.0;

                // Cancellation is checked once per state, so a long walk can be stopped between
                // states.
                CancellationToken token = CancellationToken;
                token.ThrowIfCancellationRequested();

                foreach (KeyValuePair<int, KeyValuePair<int, double>> placeIndexAndComponentIndexWithScaling in placeRewardsAndComponentsAndScaling)
                {
                    int component = placeIndexAndComponentIndexWithScaling.Value.Key;
                    double scaleFactor = placeIndexAndComponentIndexWithScaling.Value.Value;
                    int placeIndex = placeIndexAndComponentIndexWithScaling.Key;
                    // StateIndices holds one local state index per component; it is narrowed to
                    // int for the local marking lookup.
                    int markingOfPlace = LocalMarkings[component].GetMarking((int) StateSpaceIterator.StateIndices[component], placeIndex);
                    stateReward += markingOfPlace*scaleFactor;
                }

                // The derivative buffers are cleared per state because they must collect only the
                // enabled transitions of the current state.
                if (SensitivityVariables != null)
                {
                    foreach (string var in SensitivityVariables)
                    {
                        currentTransitionDerivatives[var] = 0.0;
                    }
                }

                foreach (KeyValuePair<int, double> transitionIndexAndScaling in transitionRewards)
                {
                    // Impulse rewards count only for transitions enabled in the current state;
                    // disabled ones add nothing to the reward or to its derivatives.
                    bool isEnabled = IsTransitionEnabled(transitionIndexAndScaling.Key, StateSpaceIterator.StateIndices);
                    if (isEnabled)
                    {
                        stateReward += TransitionRateProvider[transitionIndexAndScaling.Key]*transitionIndexAndScaling.Value;
                        if (SensitivityVariables != null)
                        {
                            foreach (var var in SensitivityVariables)
                            {
                                // Each variable's derivative uses that variable's own derivative
                                // rate provider, so every sensitivity variable needs an entry in
                                // DerivateTransitionRateProviders or the lookup throws.
                                currentTransitionDerivatives[var] +=
                                        DerivateTransitionRateProviders[var][transitionIndexAndScaling.Key] *
                                        transitionIndexAndScaling.Value;
                            }
                        }
                    }
                }

                // Example: a rewarded place with scale 2 holding 3 tokens, plus an enabled
                // transition with rate 0.5 and scale 4, give stateReward 6 + 2 = 8; an InputVector
                // entry of 0.25 adds 2 to Reward.
                Reward += stateReward * InputVector[StateSpaceIterator.CurrentState];
                if (SensitivityVariables != null)
                {
                    // The derivatives are weighted by the same InputVector entry as the reward.
                    foreach (KeyValuePair<string, double> scelta in currentTransitionDerivatives)
                    {
                        RewardDerivates[scelta.Key] += scelta.Value * InputVector[StateSpaceIterator.CurrentState];
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether transition t may fire in the given global state, reading each place's
        /// marking from its component's local marking at that component's state index. A nonzero
        /// inhibitor weight disables t once the marking reaches it, and a nonzero input weight
        /// disables t when the marking falls below it; places with both weights zero are skipped
        /// without a lookup.
        /// </summary>
        private bool IsTransitionEnabled(int t, IReadOnlyList<long> state)
        {
            int[] inputWeightForT = IncidenceMatrix.InputWeights[t];
            int[] inhibitorWeightForT = IncidenceMatrix.InhibitorWeights[t];

            for (int p = 0, to = inputWeightForT.GetLength(0); p < to; p++)
            {
                if (inputWeightForT[p] != 0 || inhibitorWeightForT[p] != 0)
                {
                    int localComponent = componentOfPlace[p];
                    int markingOfPlace = LocalMarkings[localComponent].GetMarking((int) state[localComponent], p);

                    if (inhibitorWeightForT[p] != 0)
                    {
                        // Example: with inhibitor weight 1 and one token, t is disabled, since 1
                        // >= 1.
                        if (markingOfPlace >= inhibitorWeightForT[p])
                        {
                            return false;
                        }
                    }
                    if (inputWeightForT[p] != 0)
                    {
                        // Example: with input weight 2 and one token, t is disabled, since 1 < 2.
                        if (markingOfPlace < inputWeightForT[p])
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
    }
}
