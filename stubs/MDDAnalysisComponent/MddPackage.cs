// Stand-in for MDDAnalysisComponent (not available): quasi-reduced MDDs over the groups of a net.
// Written from the analysis library's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MDDAnalysisComponent.DecDiagPackage.MDDPackage
{
    /// <summary>
    /// An immutable MDD node. Children are indexed by local state; a null child is the empty set.
    /// Nodes are shared (hash-consed) within one MDD and compare by reference.
    /// </summary>
    public sealed class MDDNode
    {
        private readonly MDDNode[] children;

        internal MDDNode(MDDNode[] children, bool isZero, long solutionCount)
        {
            this.children = children;
            IsZeroNode = isZero;
            SolutionCount = solutionCount;
        }

        /// <summary>True only for the node that stands for the empty set.</summary>
        public bool IsZeroNode { get; }

        /// <summary>Number of child slots (highest local state with a child, plus one); 0 for terminals.</summary>
        public int EdgeCount => children.Length;

        /// <summary>Exact number of states (accepting paths) below this node.</summary>
        public long SolutionCount { get; }

        /// <summary>The child for a local state, or null (empty) for gaps and keys out of range.</summary>
        public MDDNode this[int localState] => localState >= 0 && localState < children.Length ? children[localState] : null;
    }

    /// <summary>The levels of an MDD: one per group plus the terminal level.</summary>
    public sealed class LevelsDescriptor
    {
        internal LevelsDescriptor(int variableCount)
        {
            LevelCount = variableCount + 1;
            TerminalONE = new MDDNode(new MDDNode[0], false, 1);
            TerminalZERO = new MDDNode(new MDDNode[0], true, 0);
        }

        /// <summary>Number of variables plus one: the terminal level counts.</summary>
        public int LevelCount { get; }

        /// <summary>The single accepting terminal of the MDDs built on this descriptor.</summary>
        public MDDNode TerminalONE { get; }

        internal MDDNode TerminalZERO { get; }
    }

    /// <summary>A set of states: the root, on the levels of its descriptor (root = top variable).</summary>
    public sealed class MDD
    {
        internal MDD(MDDNode root, int totalNodeCount, LevelsDescriptor levels)
        {
            Root = root;
            TotalNodeCount = totalNodeCount;
            LevelsDescriptor = levels;
        }

        public MDDNode Root { get; }

        /// <summary>Number of distinct nodes, terminal included.</summary>
        public int TotalNodeCount { get; }

        public LevelsDescriptor LevelsDescriptor { get; }

        /// <summary>
        /// Builds a quasi-reduced MDD from state tuples; tuple[k] is the local state of variable k
        /// (variable 0 is the lowest level, just above the terminal). Duplicates are allowed.
        /// </summary>
        internal static MDD FromTuples(List<int[]> tuples, int variableCount)
        {
            var levels = new LevelsDescriptor(variableCount);
            if (tuples.Count == 0)
            {
                return new MDD(levels.TerminalZERO, 1, levels);
            }

            int[][] sorted = tuples.ToArray();
            Array.Sort(sorted, (a, b) =>
            {
                for (int k = variableCount - 1; k >= 0; k--)
                {
                    if (a[k] != b[k])
                    {
                        return a[k].CompareTo(b[k]);
                    }
                }

                return 0;
            });
            var unique = new Dictionary<MDDNode[], MDDNode>(new ReferenceArrayComparer());
            MDDNode root = Build(sorted, variableCount - 1, 0, sorted.Length, levels, unique);
            return new MDD(root, unique.Count + 1, levels);
        }

        private static MDDNode Build(int[][] sorted, int variable, int low, int high, LevelsDescriptor levels, Dictionary<MDDNode[], MDDNode> unique)
        {
            if (variable < 0)
            {
                return levels.TerminalONE;
            }

            // Within the range the tuples agree above this variable and are sorted on it.
            var children = new MDDNode[sorted[high - 1][variable] + 1];
            long count = 0;
            for (int i = low; i < high;)
            {
                int value = sorted[i][variable];
                int j = i;
                while (j < high && sorted[j][variable] == value)
                {
                    j++;
                }

                children[value] = Build(sorted, variable - 1, i, j, levels, unique);
                count = checked(count + children[value].SolutionCount);
                i = j;
            }

            if (!unique.TryGetValue(children, out MDDNode node))
            {
                node = new MDDNode(children, false, count);
                unique.Add(children, node);
            }

            return node;
        }

        private sealed class ReferenceArrayComparer : IEqualityComparer<MDDNode[]>
        {
            public bool Equals(MDDNode[] x, MDDNode[] y) =>
                ((ReadOnlySpan<MDDNode>)x).SequenceEqual(y, ReferenceEqualityComparer.Instance);

            public int GetHashCode(MDDNode[] array)
            {
                int hash = array.Length;
                foreach (MDDNode child in array)
                {
                    hash = hash * 31 + (child == null ? 0 : RuntimeHelpers.GetHashCode(child));
                }

                return hash;
            }
        }
    }

    /// <summary>Value equality for int arrays (markings and local-state tuples).</summary>
    internal sealed class IntArrayComparer : IEqualityComparer<int[]>
    {
        public static readonly IntArrayComparer Instance = new IntArrayComparer();

        public bool Equals(int[] x, int[] y) => ((ReadOnlySpan<int>)x).SequenceEqual(y);

        public int GetHashCode(int[] array)
        {
            int hash = 17;
            foreach (int value in array)
            {
                hash = hash * 31 + value;
            }

            return hash;
        }
    }
}
