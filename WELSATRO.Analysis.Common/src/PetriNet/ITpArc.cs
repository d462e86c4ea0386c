/*
 * Arc running from a transition to a place.
 */
namespace WELSATRO.Analysis.Common.PetriNet {
    public interface ITpArc : IArc {
        ITransition Source { get; }

        IPlace Target { get; }
    }
}
