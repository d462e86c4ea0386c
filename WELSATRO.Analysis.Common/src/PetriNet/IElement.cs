/*
 * Base of each shown Petri net element: a settable id and name.
 */
namespace WELSATRO.Analysis.Common.PetriNet {
    public interface IElement {
        string Id { get; set; }

        string Name { get; set; }
    }
}
