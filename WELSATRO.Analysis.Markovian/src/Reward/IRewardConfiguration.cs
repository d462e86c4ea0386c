using System.Collections.Generic;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Markovian.Reward
{
    /// <summary>
    /// Rewards are looked up by name. A place or transition that is absent from a dictionary has no
    /// reward defined here.
    /// </summary>
    public interface IRewardConfiguration
    {
        string ConfigurationName { get; }

        /// <summary>
        /// A mapping from place name to its reward.
        /// </summary>
        IReadOnlyDictionary<string, double> PlaceRewards { get; }

        /// <summary>
        /// A mapping from transition name to its reward.
        /// </summary>
        IReadOnlyDictionary<string, double> TransitionRewards { get; }
    }
}
