/*
 * Scale factor applied to the reward of one place or transition, identified by its id.
 */
namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public class SimpleElementReward
    {
        public string ElementId { get; set; }
        public double ScaleFactor { get; set; }
    }
}
