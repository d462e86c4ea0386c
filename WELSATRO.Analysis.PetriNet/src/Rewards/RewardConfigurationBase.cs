/*
 * Base for named reward configurations, where equality means the same runtime type and the same
 * configuration name.
 */
namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public abstract class RewardConfigurationBase
    {
        protected RewardConfigurationBase(string configurationName)
        {
            ConfigurationName = configurationName;
        }
        public string ConfigurationName { get; private set; }

        protected bool Equals(RewardConfigurationBase other)
        {
            return string.Equals(ConfigurationName, other.ConfigurationName);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // The type check keeps configurations of different subclasses unequal even when their
            // names match.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((RewardConfigurationBase) obj);
        }

        public override int GetHashCode()
        {
            // The hash uses the name alone, consistent with equality; a null name hashes to 0.
            return ConfigurationName == null ? 0 : ConfigurationName.GetHashCode();
        }
    }
}
