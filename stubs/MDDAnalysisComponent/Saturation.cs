// Stand-in for MDDAnalysisComponent (not available): the reachable state space of a net, as an
// MDD over place groups with the local effect of each transition. Written from the analysis
// library's callers. The states are found by a breadth-first search over markings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using MDDAnalysisComponent.DecDiagPackage.MDDPackage;
using MDDAnalysisComponent.Truc.Group;
using MDDAnalysisComponent.Truc.Groups;

namespace MDDAnalysisComponent.Truc.OperationData
{
    public class MDDSaturationWithKMData
    {
        private const int StackSize = 64 * 1024 * 1024;

        private readonly PetriNetBase.PetriNet net;
        private volatile bool cancelled;

        public MDDSaturationWithKMData(PetriNetBase.PetriNet net) => this.net = net ?? throw new ArgumentNullException(nameof(net));

        /// <summary>The reachable markings; variable c is group c + 1.</summary>
        public MDD StateSpace { get; private set; }

        public KMGroups KMGroups { get; private set; }

        /// <summary>There is no user interface: nothing to disable.</summary>
        public void DisableUIInteractions()
        {
        }

        /// <summary>
        /// Explores the reachable markings on a thread with a large stack. Partition entries are
        /// place ids, partition i becomes group i + 1; null means one group per place. Throws
        /// TimeoutException when the timeout passes first.
        /// </summary>
        public void RunWithLargerStackAndPartitions(string[][] partitions, TimeSpan timeout, string threadName)
        {
            cancelled = false;
            ExceptionDispatchInfo error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    Explore(partitions);
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
            }, StackSize);
            thread.Name = threadName;
            thread.IsBackground = true;
            thread.Start();
            if (!thread.Join(timeout))
            {
                cancelled = true;
                throw new TimeoutException("State space exploration did not finish within " + timeout + ".");
            }

            error?.Throw();
        }

        private void Explore(string[][] partitions)
        {
            var structure = new NetStructure(net);
            int placeCount = structure.Places.Count;
            int[][] groupPlaces = AssignGroups(structure, partitions);
            int groupCount = groupPlaces.Length;

            var localIndex = new Dictionary<int[], int>[groupCount];
            var localMarkings = new List<int[]>[groupCount];
            for (int g = 0; g < groupCount; g++)
            {
                localIndex[g] = new Dictionary<int[], int>(IntArrayComparer.Instance);
                localMarkings[g] = new List<int[]>();
            }

            var known = new HashSet<int[]>(IntArrayComparer.Instance);
            var tuples = new List<int[]>();
            var queue = new Queue<int[]>();
            var next = new int[placeCount];

            void Add(int[] marking)
            {
                known.Add(marking);
                queue.Enqueue(marking);
                var tuple = new int[groupCount];
                for (int g = 0; g < groupCount; g++)
                {
                    var local = new int[groupPlaces[g].Length];
                    for (int i = 0; i < local.Length; i++)
                    {
                        local[i] = marking[groupPlaces[g][i]];
                    }

                    if (!localIndex[g].TryGetValue(local, out tuple[g]))
                    {
                        tuple[g] = localMarkings[g].Count;
                        localIndex[g].Add(local, tuple[g]);
                        localMarkings[g].Add(local);
                    }
                }

                tuples.Add(tuple);
            }

            Add(structure.Places.Select(p => p.InitialTokenCount).ToArray());
            while (queue.Count > 0)
            {
                if (cancelled)
                {
                    return;
                }

                int[] marking = queue.Dequeue();
                for (int t = 0; t < structure.Transitions.Count; t++)
                {
                    if (structure.IsEnabled(t, marking))
                    {
                        Array.Copy(marking, next, placeCount);
                        foreach (int p in structure.TouchedPlaces[t])
                        {
                            next[p] += structure.Output[t][p] - structure.Input[t][p];
                        }

                        if (!known.Contains(next))
                        {
                            Add(next);
                            next = new int[placeCount];
                        }
                    }
                }
            }

            KMGroups = BuildGroups(structure, groupPlaces, localIndex, localMarkings);
            StateSpace = MDD.FromTuples(tuples, groupCount);
        }

        private static int[][] AssignGroups(NetStructure structure, string[][] partitions)
        {
            int placeCount = structure.Places.Count;
            if (partitions == null)
            {
                return Enumerable.Range(0, placeCount).Select(p => new[] { p }).ToArray();
            }

            var byId = new Dictionary<string, int>();
            for (int p = 0; p < placeCount; p++)
            {
                if (!byId.TryAdd(structure.Places[p].Id, p))
                {
                    throw new ArgumentException("Two places have the id '" + structure.Places[p].Id + "'.");
                }
            }

            var assigned = new bool[placeCount];
            var groups = new int[partitions.Length][];
            for (int g = 0; g < partitions.Length; g++)
            {
                groups[g] = new int[partitions[g].Length];
                for (int i = 0; i < partitions[g].Length; i++)
                {
                    if (!byId.TryGetValue(partitions[g][i], out int p))
                    {
                        throw new ArgumentException("Partition " + g + " names an unknown place '" + partitions[g][i] + "'.");
                    }

                    if (assigned[p])
                    {
                        throw new ArgumentException("Place '" + partitions[g][i] + "' is in more than one partition.");
                    }

                    assigned[p] = true;
                    groups[g][i] = p;
                }
            }

            int missing = Array.IndexOf(assigned, false);
            if (missing >= 0)
            {
                throw new ArgumentException("Place '" + structure.Places[missing].Id + "' is in no partition.");
            }

            return groups;
        }

        private static KMGroups BuildGroups(NetStructure structure, int[][] groupPlaces,
            Dictionary<int[], int>[] localIndex, List<int[]>[] localMarkings)
        {
            int groupCount = groupPlaces.Length;
            var groups = new KMGroup[groupCount + 1];
            groups[0] = new KMGroup(new PetriNetBase.Place[0], new List<int[]> { new int[0] });
            for (int g = 0; g < groupCount; g++)
            {
                groups[g + 1] = new KMGroup(groupPlaces[g].Select(p => structure.Places[p]).ToArray(), localMarkings[g]);
            }

            for (int t = 0; t < structure.Transitions.Count; t++)
            {
                var touched = Enumerable.Range(0, groupCount).Where(g => groupPlaces[g].Any(p => structure.Touches(t, p))).ToList();
                foreach (int g in touched)
                {
                    // Local enabling and firing on the group's places; a transition's effect is a
                    // translation, so the map is one-to-one.
                    int[] places = groupPlaces[g];
                    var matrix = new KroeneckerMatrix(localMarkings[g].Count);
                    for (int s = 0; s < localMarkings[g].Count; s++)
                    {
                        int[] local = localMarkings[g][s];
                        bool enabled = true;
                        var target = new int[places.Length];
                        for (int i = 0; i < places.Length; i++)
                        {
                            int p = places[i];
                            int inhibitor = structure.Inhibitor[t][p];
                            enabled &= local[i] >= structure.Input[t][p] && (inhibitor == 0 || local[i] < inhibitor);
                            target[i] = local[i] + structure.Output[t][p] - structure.Input[t][p];
                        }

                        if (enabled && localIndex[g].TryGetValue(target, out int targetState))
                        {
                            matrix.Set(s, targetState);
                        }
                    }

                    groups[g + 1].AddTransition(structure.Transitions[t], matrix, touched.Count == 1);
                }
            }

            return new KMGroups(groups);
        }
    }

    /// <summary>
    /// Places, transitions and arc weights of a net, read like the project's converter and
    /// incidence matrix: parallel arcs add up, inhibitor flags count on place-to-transition arcs only.
    /// </summary>
    internal sealed class NetStructure
    {
        internal NetStructure(PetriNetBase.PetriNet net)
        {
            Places = net.GetNonVisualPlaces();
            Transitions = net.GetTransitions();
            var placeIndex = new Dictionary<PetriNetBase.Place, int>();
            var transitionIndex = new Dictionary<PetriNetBase.Transition, int>();
            for (int p = 0; p < Places.Count; p++)
            {
                placeIndex.Add(Places[p], p);
            }

            for (int t = 0; t < Transitions.Count; t++)
            {
                transitionIndex.Add(Transitions[t], t);
            }

            Input = Enumerable.Range(0, Transitions.Count).Select(t => new int[Places.Count]).ToArray();
            Output = Enumerable.Range(0, Transitions.Count).Select(t => new int[Places.Count]).ToArray();
            Inhibitor = Enumerable.Range(0, Transitions.Count).Select(t => new int[Places.Count]).ToArray();
            foreach (PetriNetBase.Edge edge in net.GetNonVisualEdges())
            {
                bool fromPlace = edge.RealSource is PetriNetBase.Place;
                PetriNetBase.Node placeNode = fromPlace ? edge.RealSource : edge.RealTarget;
                PetriNetBase.Node transitionNode = fromPlace ? edge.RealTarget : edge.RealSource;
                if (!(placeNode is PetriNetBase.Place place) || !placeIndex.TryGetValue(place, out int p)
                    || !(transitionNode is PetriNetBase.Transition transition) || !transitionIndex.TryGetValue(transition, out int t))
                {
                    throw new ArgumentException("Arc '" + edge.Id + "' does not join a place and a transition of the net.");
                }

                int[][] weights = !fromPlace ? Output : edge.Inhibitor ? Inhibitor : Input;
                weights[t][p] += edge.Weight;
            }

            TouchedPlaces = Enumerable.Range(0, Transitions.Count)
                .Select(t => Enumerable.Range(0, Places.Count).Where(p => Touches(t, p)).ToArray()).ToArray();
        }

        internal List<PetriNetBase.Place> Places { get; }

        internal List<PetriNetBase.Transition> Transitions { get; }

        internal int[][] Input { get; }

        internal int[][] Output { get; }

        internal int[][] Inhibitor { get; }

        /// <summary>Per transition, the places with a nonzero input, output or inhibitor weight.</summary>
        internal int[][] TouchedPlaces { get; }

        internal bool Touches(int t, int p) => Input[t][p] != 0 || Output[t][p] != 0 || Inhibitor[t][p] != 0;

        /// <summary>Enabled when every place holds the input weight and fewer tokens than a nonzero inhibitor weight.</summary>
        internal bool IsEnabled(int t, int[] marking)
        {
            foreach (int p in TouchedPlaces[t])
            {
                if (marking[p] < Input[t][p] || (Inhibitor[t][p] != 0 && marking[p] >= Inhibitor[t][p]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
