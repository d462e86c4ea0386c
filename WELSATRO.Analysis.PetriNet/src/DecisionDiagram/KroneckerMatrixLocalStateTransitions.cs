/*
 * Adapts KMGroups to IIndependentLocalStateTransitions, where component c is group c+1 and group 0
 * is never exposed as a component. The constructor precomputes two things: a table of Kronecker
 * matrices for every component and transition pair, and the union of outside transitions over all
 * components. The per-state queries then only index that table. Transitions are identified
 * everywhere by their position in the list given to the constructor, found with IndexOf.
 */
using System.Collections.Generic;
using System.Linq;
using MDDAnalysisComponent.Truc.Group;
using MDDAnalysisComponent.Truc.Groups;
using PetriNetBase;

namespace WELSATRO.Analysis.PetriNet.DecisionDiagram
{
    /// <summary>
    /// Wraps KMGroups and allows convenient access to local and outer transitions of local states
    /// </summary>
    internal class KroneckerMatrixLocalStateTransitions : IIndependentLocalStateTransitions
    {
        private readonly KMGroups kmGroups;
        private readonly List<Transition> transitions;
        /// <summary>
        /// Indexed [component, transition]. A null entry makes GetSourceState and GetTargetState
        /// return the local state unchanged.
        /// </summary>
        private readonly KroeneckerMatrix[,] matrices;
        private readonly HashSet<int> allSynchronizingTransitions;

        public KroneckerMatrixLocalStateTransitions(KMGroups kmGroups, List<Transition> transitions)
        {
            this.kmGroups = kmGroups;
            this.transitions = transitions;
            matrices = new KroeneckerMatrix[kmGroups.GroupCount - 1, transitions.Count];
            for (int pt = 0; pt < transitions.Count; pt++)
            {
                var transition = transitions[pt];
                for (int g = 1; g < kmGroups.GroupCount; g++)
                    matrices[g-1, pt] = kmGroups.GetGroup(g).GetKroeneckerMatrix(transition); // GetKroeneckerMatrix returns null if the transition is not contained in the group
            }

            allSynchronizingTransitions = new HashSet<int>();
            for (int g = 1; g < kmGroups.GroupCount; g++)
            {
                // Uses a union over every component, so a transition that is an outside transition
                // of several groups is stored once.
                var pnames = kmGroups.GetGroup(g).OutsideTransitionsCollection.Select(t => transitions.IndexOf(t));
                allSynchronizingTransitions.UnionWith(pnames);
            }
        }

        public int ComponentCount { get { return kmGroups.GroupCount - 1; } } // the first group is always the top-level group
        public int TransitionCount { get { return transitions.Count; } }

        public int GetSourceState(int component, int transition, int targetLocalState)
        {
            var matrix = matrices[component, transition];
            // With no matrix the transition does not move this component, so the state maps to
            // itself. For example, if matrices[0, 3] is null, GetSourceState(0, 3, 5) returns 5.
            return matrix != null ? matrix.GetFromItem(targetLocalState) : targetLocalState;
        }

        public int GetTargetState(int component, int transition, int sourceLocalState)
        {
            var matrix = matrices[component, transition];
            return matrix != null ? matrix.GetToItem(sourceLocalState) : sourceLocalState;
        }

        public IEnumerable<int> GetLocalTransitions(int component)
        {
            // The result is a lazy sequence of positions in the constructor's transition list, and
            // each position is found by a linear IndexOf scan.
            return kmGroups.GetGroup(component + 1).InsideTransitionsCollection.Select(i => transitions.IndexOf(i));
        }

        public IEnumerable<int> GetSynchronizingTransitions(int component)
        {
            return kmGroups.GetGroup(component + 1).OutsideTransitionsCollection.Select(i => transitions.IndexOf(i));
        }

        public IEnumerable<int> GetAllSynchronizingTransitions()
        {
            return allSynchronizingTransitions;
        }
    }
}
