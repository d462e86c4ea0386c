/*
 * Computes a state-based reward with arbitrary precision by visiting an explicit state space one
 * state at a time. For each state, a coefficient is built from tokens times scale factor for every
 * rewarded place, plus rate times scale factor for every rewarded transition enabled there. That
 * coefficient is weighted by the input vector entry for the state. With sensitivity variables,
 * derivative rate providers stand in for the rates in the transition part only. Markings are
 * stored per component, so DoExecute first fills componentOfPlace, and IsTransitionEnabled relies
 * on it to read tokens. Configurations with CTL-based rewards are rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.PetriNet.StateSpace;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using PeterO.Numbers;

namespace WELSATRO.Analysis.PetriNet.HighPrecision
{
    public class ExplicitRewardCalculationAlgorithmOfHighPrecision : AbstractAlgorithm
    {
        private Dictionary<int, int> componentOfPlace;

        [Input]
        public StateBasedRewardConfiguration RewardConfiguration { get; set; }

        [Input]
        public EContext PrecisionContext { get; set; }

        [Input]
        public IVector<EFloat> InputVector { get; set; }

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
        public ITransitionRateProvider<EFloat> TransitionRateProvider { get; set; }

        [Input]
        public Dictionary<String, ITransitionRateProvider<EFloat>> DerivateTransitionRateProviders { get; set; }

        [Input]
        [Optional]
        public HashSet<String> SensitivityVariables { get; set; }

        [Input]
        public IIndependentLocalStateTransitions StateTransitions { get; set; }

        [Output]
        public EFloat Reward { get; private set; }

        [Output]
        public Dictionary<String, EFloat> RewardDerivates { get; private set; }


        protected override void DoExecute()
        {
            // Serves as scratch storage for one state's derivative contributions and is reset for
            // each state.
            Dictionary<string, EFloat> sensitivityRewards = null;
            // Empty without sensitivity variables, as the other reward calculators leave it.
            RewardDerivates = new Dictionary<String, EFloat>();
            if (SensitivityVariables != null)
            {
                sensitivityRewards = 
                    new Dictionary<string, EFloat>(SensitivityVariables.Count);
                foreach (String v in SensitivityVariables)
                {
                    RewardDerivates.Add(v, EFloat.Zero);
                    sensitivityRewards.Add(v, EFloat.Zero);
                }
            }

            Reward = EFloat.Zero;

            ProgressReporter.ReportMessage(ReportMessageLevel.Details,
                "Explicit reward calculation for configuration '{0}'",
                RewardConfiguration.ConfigurationName);
                       
            // CTL components are rejected after the outputs have been initialised to zero, so a
            // failed run leaves zeroed outputs.
            if (RewardConfiguration.CtlBasedRewards.Count > 0)
            {
                throw new InvalidOperationException("Can't evaluate reward with CTL expression component explicitly");
            }

            // For places, Key place index, Value Reward Value
            var placeReward =
                RewardConfiguration.PlaceRateRewards.ToDictionary(krr => PlaceIdAndIndexMapping[krr.ElementId],
                                                                  vrr => EFloat.FromDouble(vrr.ScaleFactor));
            // For transition, Key transition index, Value reward value
            var transitionReward =
                    RewardConfiguration.TransitionImpulseRewards.ToDictionary(krr => TransitionIdAndIndexMapping[krr.ElementId],
                                                                    vrr => EFloat.FromDouble(vrr.ScaleFactor));

            // For place, key place index, value local marking component index
            componentOfPlace = new Dictionary<int, int>();
            // For place, key place index, value pair (local marking component index, scale factor)
            var PlaceComponentAndRewardIfAffected = new Dictionary<int, KeyValuePair<int, EFloat>>();
            // Rewarded places are matched by id, which is why each place index below is mapped
            // back to its id before the lookup.
            var placeRewardById = new HashSet<string>(RewardConfiguration.PlaceRateRewards.Select(prr => prr.ElementId));
            // Every place must sit in exactly one local marking component. Dictionary.Add throws
            // if a place appears in two components, and a place in no component has no entry.
            for (int i = 0; i < LocalMarkings.GetLength(0); i++)
            {
                foreach (int p in LocalMarkings[i].Places)
                {
                    componentOfPlace.Add(p, i);
                    if (placeRewardById.Contains(PlaceIdAndIndexMapping[p]))
                    {
                        // The component index is stored with the scale factor so the per-state
                        // loop can read tokens without another lookup.
                        PlaceComponentAndRewardIfAffected.Add(p, new KeyValuePair<int, EFloat>(i, placeReward[p]));
                    }
                }
            }

            ProgressReporter.ReportMessage(ReportMessageLevel.Details,
                "Calculating reward...");

            // The iterator is rewound so the walk starts from the first state even if it was used
            // before.
            StateSpaceIterator.Reset();
            while (StateSpaceIterator.MoveNext())
            {
                EFloat coefficient = EFloat.Zero;

                CancellationToken.ThrowIfCancellationRequested();             

                foreach (var affectedPlace in PlaceComponentAndRewardIfAffected)
                {
                    int componentIndex = affectedPlace.Value.Key;
                    EFloat scaleValue = affectedPlace.Value.Value;
                    int placeIndex = affectedPlace.Key;
                    // StateIndices[componentIndex] is that component's local state, and GetMarking
                    // reads the place's tokens from it.
                    long tokensInPlace = LocalMarkings[componentIndex].GetMarking((int)StateSpaceIterator.StateIndices[componentIndex], placeIndex);
                    coefficient = coefficient.Add(EFloat.FromInt64(tokensInPlace).Multiply(scaleValue, PrecisionContext), PrecisionContext);
                }

                #region Calculate transition impulse reward

                if (SensitivityVariables != null)
                {
                    foreach (string v in SensitivityVariables)
                    {
                        // Each state's derivative contributions must start at zero before enabled
                        // transitions add to them.
                        sensitivityRewards[v] = EFloat.Zero;
                    }
                }

                foreach (var tir in transitionReward)
                {
                    // An impulse reward counts in a state only while its transition is enabled
                    // there.
                    if (IsTransitionEnabled(tir.Key, StateSpaceIterator.StateIndices))
                    {
                        coefficient = coefficient.Add(TransitionRateProvider[tir.Key].Multiply(tir.Value, PrecisionContext), PrecisionContext);
                        if (SensitivityVariables != null)
                        {
                            foreach (string v in SensitivityVariables)
                            {
                                // DerivateTransitionRateProviders needs an entry for every
                                // sensitivity variable, and place rewards contribute nothing to
                                // derivatives.
                                sensitivityRewards[v] = sensitivityRewards[v].Add(DerivateTransitionRateProviders[v][tir.Key].Multiply(tir.Value, PrecisionContext), PrecisionContext);
                            }
                        }
                    }
                }

                #endregion
				
				// For example, a place with 2 tokens and scale 0.5, plus an enabled transition
				// with rate 3 and scale 2, gives a coefficient of 1 + 6 = 7. With an input entry
				// of 0.1, this state adds 0.7.
				Reward = Reward.Add(coefficient.Multiply(InputVector[StateSpaceIterator.CurrentState], PrecisionContext), PrecisionContext);

				if (SensitivityVariables != null)
				{
					foreach (var s in sensitivityRewards)
					{
						RewardDerivates[s.Key] = RewardDerivates[s.Key].Add(s.Value.Multiply(InputVector[StateSpaceIterator.CurrentState], PrecisionContext), PrecisionContext);
					}
				}               
            }
        }

        /// <summary>
        /// Scans every place index in the transition's input-weight row, and any place with neither
        /// an input nor an inhibitor weight is skipped. A nonzero inhibitor weight w disables the
        /// transition once the place holds at least w tokens. A nonzero input weight w needs at
        /// least w tokens; for example, an input weight of 2 with 1 token returns false. The
        /// inhibitor row is indexed by the same place numbers, so it must be at least as long as
        /// the input row.
        /// </summary>
        private bool IsTransitionEnabled(int t, IReadOnlyList<long> state)
        {
            int[] inputs = IncidenceMatrix.InputWeights[t];
            int[] inhibitors = IncidenceMatrix.InhibitorWeights[t];

            int placeNum = inputs.GetLength(0);
            for (int p = 0; p < placeNum; p++)
            {
                if (inputs[p] != 0 || inhibitors[p] != 0)
                {
                    int componentIndex = componentOfPlace[p];
                    long tokensInPlace = LocalMarkings[componentIndex].GetMarking((int)state[componentIndex], p);
                    if (inhibitors[p] != 0 && tokensInPlace >= inhibitors[p])
                    {
                        return false;
                    }
                    if (inputs[p] != 0 && tokensInPlace < inputs[p])
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
