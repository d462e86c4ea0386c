// Stand-in for MDDAnalysisComponent (not available): place groups, their local states and the
// local effect of each transition. Written from the analysis library's callers.
using System;
using System.Collections.Generic;
using MDDAnalysisComponent.Truc.Group;

namespace MDDAnalysisComponent.Truc.Group
{
    /// <summary>
    /// A transition's local effect on one group: a partial one-to-one map of local states,
    /// -1 where the transition is locally disabled or leads out of the known local states.
    /// </summary>
    public sealed class KroeneckerMatrix
    {
        private readonly int[] to;
        private readonly int[] from;

        internal KroeneckerMatrix(int localStateCount)
        {
            to = new int[localStateCount];
            from = new int[localStateCount];
            Array.Fill(to, -1);
            Array.Fill(from, -1);
        }

        /// <summary>The target of a source local state, or -1.</summary>
        public int GetToItem(int sourceLocalState) =>
            sourceLocalState >= 0 && sourceLocalState < to.Length ? to[sourceLocalState] : -1;

        /// <summary>The unique source of a target local state, or -1.</summary>
        public int GetFromItem(int targetLocalState) =>
            targetLocalState >= 0 && targetLocalState < from.Length ? from[targetLocalState] : -1;

        internal void Set(int source, int target)
        {
            if (from[target] != -1)
            {
                throw new InvalidOperationException("A transition's local effect must be one-to-one.");
            }

            to[source] = target;
            from[target] = source;
        }
    }

    /// <summary>
    /// A group of places (one MDD level). Local state i is the i-th distinct local marking found,
    /// so local state 0 is the group's part of the initial marking.
    /// </summary>
    public sealed class KMGroup
    {
        private readonly PetriNetBase.Place[] places;
        private readonly Dictionary<PetriNetBase.Place, int> placeIndex = new Dictionary<PetriNetBase.Place, int>();
        private readonly Dictionary<PetriNetBase.Transition, KroeneckerMatrix> matrices =
            new Dictionary<PetriNetBase.Transition, KroeneckerMatrix>();

        private readonly List<PetriNetBase.Transition> inside = new List<PetriNetBase.Transition>();
        private readonly List<PetriNetBase.Transition> outside = new List<PetriNetBase.Transition>();

        internal KMGroup(PetriNetBase.Place[] places, List<int[]> localMarkings)
        {
            this.places = places;
            LocalMarkings = localMarkings;
            for (int i = 0; i < places.Length; i++)
            {
                placeIndex.Add(places[i], i);
            }
        }

        public IEnumerable<PetriNetBase.Place> Places => places;

        /// <summary>Transitions that touch only this group.</summary>
        public IEnumerable<PetriNetBase.Transition> InsideTransitionsCollection => inside;

        /// <summary>Transitions that touch this group and at least one other.</summary>
        public IEnumerable<PetriNetBase.Transition> OutsideTransitionsCollection => outside;

        /// <summary>Local markings, token counts in the order of Places.</summary>
        internal List<int[]> LocalMarkings { get; }

        public int GetTokenCount(int localState, PetriNetBase.Place place)
        {
            if (!placeIndex.TryGetValue(place, out int index))
            {
                throw new ArgumentException("Place '" + place.Id + "' is not in this group.", nameof(place));
            }

            return LocalMarkings[localState][index];
        }

        /// <summary>The transition's local effect on this group, or null if it does not touch the group.</summary>
        public KroeneckerMatrix GetKroeneckerMatrix(PetriNetBase.Transition transition) =>
            matrices.TryGetValue(transition, out KroeneckerMatrix matrix) ? matrix : null;

        internal void AddTransition(PetriNetBase.Transition transition, KroeneckerMatrix matrix, bool isInside)
        {
            matrices.Add(transition, matrix);
            (isInside ? inside : outside).Add(transition);
        }
    }
}

namespace MDDAnalysisComponent.Truc.Groups
{
    /// <summary>Group 0 is the (empty) top-level group; group c + 1 is MDD variable c.</summary>
    public sealed class KMGroups
    {
        private readonly KMGroup[] groups;

        internal KMGroups(KMGroup[] groups) => this.groups = groups;

        public int GroupCount => groups.Length;

        public KMGroup GetGroup(int index) => groups[index];
    }
}
