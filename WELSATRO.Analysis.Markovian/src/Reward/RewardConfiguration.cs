/*
 * Holds one named reward setup, with reward values keyed by place name and by transition name,
 * filled through the Mutable properties and read through the interface.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.Markovian.Reward
{
    public class RewardConfiguration : IRewardConfiguration
    {
        public RewardConfiguration()
        {
            MutablePlaceRewards = new Dictionary<string, double>();
            MutableTransitionRewards = new Dictionary<string, double>();
        }

        public string ConfigurationName { get { return MutableConfigurationName; } }
        /// <summary>
        /// These views return the same dictionaries created in the constructor, so entries added
        /// through the Mutable properties show up here at once.
        /// </summary>
        public IReadOnlyDictionary<string, double> PlaceRewards { get { return MutablePlaceRewards; } }
        public IReadOnlyDictionary<string, double> TransitionRewards { get { return MutableTransitionRewards; } }

        public string MutableConfigurationName { get; set; }
        public Dictionary<string, double> MutablePlaceRewards { get; private set; }
        public Dictionary<string, double> MutableTransitionRewards { get; private set; }
    }
}
