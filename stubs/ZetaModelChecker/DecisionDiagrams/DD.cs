// Stand-in for the ZetaModelChecker decision-diagram library (not available): nodes and the unique table shared by
// MDDs and EDDs. Written from the analysis library's callers.
using System;
using System.Collections.Generic;
using ZetaModelChecker.DecisionDiagrams.DD;

namespace ZetaModelChecker.DecisionDiagrams
{
    /// <summary>
    /// An edge of a decision diagram: a value holding the target node and whatever the edge carries. The default value
    /// (<see cref="Node"/> null) is the empty set. Equal edges are interchangeable in a node.
    /// </summary>
    public interface IDDEdge<TEdge> : IEquatable<TEdge> where TEdge : struct, IDDEdge<TEdge>
    {
        DDNode<TEdge> Node { get; }
    }
}

namespace ZetaModelChecker.DecisionDiagrams.DD
{
    /// <summary>
    /// A node maps local-state keys 0..<see cref="CurrentMaximalKey"/> to edges. The getter is total: a gap or a key past
    /// the maximal key gives the empty edge. Nodes are filled through the setter and are read-only once a level has
    /// checked them in. Nodes compare by reference.
    /// </summary>
    public sealed class DDNode<TEdge> where TEdge : struct, IDDEdge<TEdge>
    {
        private TEdge[] edges;
        private int currentMaximalKey = -1;

        internal DDNode()
        {
            edges = Array.Empty<TEdge>();
        }

        /// <summary>The highest key set so far, -1 for terminals and empty nodes.</summary>
        public int CurrentMaximalKey => currentMaximalKey;

        /// <summary>The level that checked this node in (terminals: the terminal level), or null while being built.</summary>
        internal object Level { get; private set; }

        public TEdge this[int key]
        {
            get
            {
                var current = edges;
                return (uint)key < (uint)current.Length ? current[key] : default(TEdge);
            }
            set
            {
                if (key < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(key), key, "Keys are local-state indices and can't be negative");
                }
                if (Level != null)
                {
                    throw new InvalidOperationException("The node is checked in and can't be changed");
                }
                if (key >= edges.Length)
                {
                    var grown = new TEdge[Math.Max(key + 1, Math.Max(4, 2 * edges.Length))];
                    Array.Copy(edges, grown, edges.Length);
                    edges = grown;
                }
                edges[key] = value;
                if (key > currentMaximalKey)
                {
                    currentMaximalKey = key;
                }
            }
        }

        internal void Freeze(object level)
        {
            Level = level;
        }
    }

    /// <summary>
    /// The unique table of one level. An edge is empty when its node is null or the graph's zero terminal; empty edges
    /// are equal whatever else they carry, and all other edges compare with <see cref="IEquatable{T}"/>.
    /// </summary>
    internal sealed class UniqueTable<TEdge> : IEqualityComparer<DDNode<TEdge>> where TEdge : struct, IDDEdge<TEdge>
    {
        private readonly object level;
        private readonly object lowerLevel;
        private readonly DDNode<TEdge> terminalZero;
        private readonly HashSet<DDNode<TEdge>> nodes;

        public UniqueTable(object level, object lowerLevel, DDNode<TEdge> terminalZero)
        {
            this.level = level;
            this.lowerLevel = lowerLevel;
            this.terminalZero = terminalZero;
            nodes = new HashSet<DDNode<TEdge>>(this);
        }

        public DDNode<TEdge> TerminalZero => terminalZero;

        public bool IsEmpty(DDNode<TEdge> node) => node == null || node == terminalZero;

        /// <summary>Throws unless the node is empty or belongs to this level.</summary>
        public void CheckOnLevel(DDNode<TEdge> node, string parameterName)
        {
            if (!IsEmpty(node) && node.Level != level)
            {
                throw new ArgumentException("The node does not belong to this level", parameterName);
            }
        }

        /// <summary>
        /// Returns the registered node equal to <paramref name="node"/>, registering and freezing it if there is none.
        /// A node without nonempty edges becomes the zero terminal. Edges are never changed.
        /// </summary>
        public DDNode<TEdge> CheckIn(DDNode<TEdge> node)
        {
            ArgumentNullException.ThrowIfNull(node);
            if (node == terminalZero)
            {
                return terminalZero;
            }
            lock (nodes)
            {
                if (node.Level == level)
                {
                    return node;
                }
                if (node.Level != null)
                {
                    throw new ArgumentException("The node belongs to another level", nameof(node));
                }
                bool allEmpty = true;
                for (int key = 0; key <= node.CurrentMaximalKey; key++)
                {
                    var child = node[key].Node;
                    if (IsEmpty(child))
                    {
                        continue;
                    }
                    if (child.Level != lowerLevel)
                    {
                        throw new ArgumentException(
                            "Edge " + key + " leads to a node that is not on the level right below (levels are never skipped)",
                            nameof(node));
                    }
                    allEmpty = false;
                }
                if (allEmpty)
                {
                    return terminalZero;
                }
                DDNode<TEdge> existing;
                if (nodes.TryGetValue(node, out existing))
                {
                    return existing;
                }
                node.Freeze(level);
                nodes.Add(node);
                return node;
            }
        }

        public bool Equals(DDNode<TEdge> x, DDNode<TEdge> y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            int maximalKey = Math.Max(x.CurrentMaximalKey, y.CurrentMaximalKey);
            for (int key = 0; key <= maximalKey; key++)
            {
                var xEdge = x[key];
                var yEdge = y[key];
                bool xEmpty = IsEmpty(xEdge.Node);
                if (xEmpty != IsEmpty(yEdge.Node) || (!xEmpty && !xEdge.Equals(yEdge)))
                {
                    return false;
                }
            }
            return true;
        }

        public int GetHashCode(DDNode<TEdge> node)
        {
            var hash = new HashCode();
            for (int key = 0; key <= node.CurrentMaximalKey; key++)
            {
                var edge = node[key];
                if (!IsEmpty(edge.Node))
                {
                    hash.Add(key);
                    hash.Add(edge);
                }
            }
            return hash.ToHashCode();
        }
    }
}
