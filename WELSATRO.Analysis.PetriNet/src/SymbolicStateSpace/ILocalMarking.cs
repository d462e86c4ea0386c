/*
 * Returns the int marking of a place id in a local state; Places lists the ids.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.PetriNet.SymbolicStateSpace
{
    public interface ILocalMarking
    {
        int GetMarking(int localState, int placeId);
        IReadOnlyList<int> Places { get; }
    }
}
