/*
 * Collects a configuration's CTL-based, place rate and transition impulse rewards; the constructor
 * creates all three lists empty, so a new configuration contributes no reward until entries are
 * added.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public class StateBasedRewardConfiguration : RewardConfigurationBase
    {
        public StateBasedRewardConfiguration(string configurationName) : base(configurationName)
        {
            CtlBasedRewards = new List<CtlBasedReward>();
            PlaceRateRewards = new List<SimpleElementReward>();
            TransitionImpulseRewards = new List<SimpleElementReward>();
        }

        public List<CtlBasedReward> CtlBasedRewards { get; set; }
        public List<SimpleElementReward> PlaceRateRewards { get; set; }
        public List<SimpleElementReward> TransitionImpulseRewards { get; set; }
    }
}
