/*
 * A named reward configuration defined by a single arithmetic reward expression string.
 */
namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public class RewardBasedRewardConfiguration : RewardConfigurationBase
    {
        public RewardBasedRewardConfiguration(string configurationName) : base(configurationName)
        {
        }

        public string RewardExpression { get; set; }
    }
}
