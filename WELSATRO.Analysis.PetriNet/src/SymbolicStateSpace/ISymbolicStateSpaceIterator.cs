/*
 * An enumerator-style walk exposing an Indices list and a long CurrentValue, which Reset restarts.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.PetriNet.SymbolicStateSpace
{
    public interface ISymbolicStateSpaceIterator
    {
        IReadOnlyList<int> Indices { get; }
        long CurrentValue { get; }

        bool MoveNext();
        void Reset();
    }
}
