/*
 * A Petri net as read-only lists of its places, transitions and arcs.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.Common.PetriNet {

    public interface IPetriNet {

        IReadOnlyList<IPlace> Places { get; }

        IReadOnlyList<ITransition> Transitions { get; }

        IReadOnlyList<IArc> Arcs { get; }

    }

}
