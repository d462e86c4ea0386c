/*
 * An enumerator-style walk over states: MoveNext advances, Reset restarts, and CurrentState and
 * StateIndices expose the position.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.PetriNet.StateSpace
{
    public interface IExplicitStateSpaceIterator
    {
        IReadOnlyList<long> StateIndices { get; }
        long CurrentState { get; }
        bool MoveNext();
        void Reset();
    }
}
