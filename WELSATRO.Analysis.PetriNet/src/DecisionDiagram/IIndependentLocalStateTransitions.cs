/*
 * Declares a per-component view of transitions: component and transition counts, source and target
 * local-state lookups, and lists of local and synchronizing transitions. A companion class holds
 * the constant NotEnabled, equal to -1.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.PetriNet.DecisionDiagram
{
    public interface IIndependentLocalStateTransitions
    {
        int ComponentCount { get; }
        int TransitionCount { get; }

        int GetSourceState(int component, int transition, int targetLocalState);
        int GetTargetState(int component, int transition, int sourceLocalState);
        IEnumerable<int> GetLocalTransitions(int component);
        IEnumerable<int> GetSynchronizingTransitions(int component);
        IEnumerable<int> GetAllSynchronizingTransitions();
    }

    public static class IndependentLocalStateTransitions
    {
        public const int NotEnabled = -1;
    }
}
