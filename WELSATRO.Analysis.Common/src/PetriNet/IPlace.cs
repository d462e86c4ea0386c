/*
 * A place with its initial token count and its incoming and outgoing arcs.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.Common.PetriNet {
    public interface IPlace : IElement {
        int InitialMarking { get; }

        IReadOnlyList<ITpArc> IncomingArcs { get; }

        IReadOnlyList<IPtArc> OutgoingArcs { get; }
    }
}
