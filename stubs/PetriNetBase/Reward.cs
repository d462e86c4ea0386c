// Stand-in for the host program's net model (the net editor): stored reward configurations.
// Written from the analysis library's callers. Read and written with XmlSerializer.
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PetriNetBase.Reward
{
    /// <summary>A reward earned in the states that satisfy a CTL formula.</summary>
    public class CtlRewardEntry
    {
        public string CtlExpression { get; set; }

        public string RewardExpression { get; set; }
    }

    /// <summary>A reward tied to one place (rate) or transition (impulse), by id.</summary>
    public class ElementRewardEntry
    {
        public string ElementId { get; set; }

        public double ScaleFactor { get; set; }
    }

    public class StateRewardConfiguration
    {
        public string ConfigurationName { get; set; }

        [XmlArrayItem("CtlBasedReward")]
        public List<CtlRewardEntry> CtlBasedRewards { get; set; } = new List<CtlRewardEntry>();

        [XmlArrayItem("PlaceRateReward")]
        public List<ElementRewardEntry> PlaceRateRewards { get; set; } = new List<ElementRewardEntry>();

        [XmlArrayItem("TransitionImpulseReward")]
        public List<ElementRewardEntry> TransitionImpulseRewards { get; set; } = new List<ElementRewardEntry>();
    }

    public class EventRewardConfiguration
    {
        public string ConfigurationName { get; set; }

        public string CtlSource { get; set; }

        public string CtlTarget { get; set; }

        public string Function { get; set; }

        [XmlArrayItem("TransitionId")]
        public List<string> SelectedTransitionIds { get; set; } = new List<string>();
    }

    /// <summary>A reward computed from other rewards, e.g. "1-inst(Availability)".</summary>
    public class ComplexRewardConfiguration
    {
        public string ConfigurationName { get; set; }

        public string RewardExpression { get; set; }
    }

    [XmlRoot("StateRewardConfigurations")]
    public class StateRewardConfigurationCollection : List<StateRewardConfiguration>
    {
    }

    [XmlRoot("EventRewardConfigurations")]
    public class EventRewardConfigurationCollection : List<EventRewardConfiguration>
    {
    }

    [XmlRoot("ComplexRewardConfigurations")]
    public class ComplexRewardConfigurationCollection : List<ComplexRewardConfiguration>
    {
    }
}
