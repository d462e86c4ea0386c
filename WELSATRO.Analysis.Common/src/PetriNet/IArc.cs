/*
 * A Petri net arc: an element with an integer weight.
 */
namespace WELSATRO.Analysis.Common.PetriNet {
    public interface IArc : IElement {
        int Weight { get; }
    }
}
