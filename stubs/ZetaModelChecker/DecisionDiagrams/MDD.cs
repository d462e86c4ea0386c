// Stand-in for the ZetaModelChecker decision-diagram library (not available): quasi-reduced multi-valued decision
// diagrams. Written from the analysis library's callers.
using System;
using System.Collections.Generic;
using ZetaModelChecker.DecisionDiagrams.DD;

namespace ZetaModelChecker.DecisionDiagrams.MDD
{
    /// <summary>An MDD edge: only the target node. The default edge is the empty set.</summary>
    public readonly struct MDDEdge : IDDEdge<MDDEdge>
    {
        private MDDEdge(DDNode<MDDEdge> node)
        {
            Node = node;
        }

        public DDNode<MDDEdge> Node { get; }

        public static MDDEdge Create(DDNode<MDDEdge> node) => new MDDEdge(node);

        public bool Equals(MDDEdge other) => ReferenceEquals(Node, other.Node);

        public override bool Equals(object obj) => obj is MDDEdge other && Equals(other);

        public override int GetHashCode() => Node == null ? 0 : Node.GetHashCode();
    }

    /// <summary>
    /// A graph of quasi-reduced MDDs over a fixed variable order: variable 0 is the lowest level, right above the
    /// terminal level, and every edge goes exactly one level down, except edges to the zero terminal. One graph holds
    /// any number of roots, all sharing the levels' unique tables.
    /// </summary>
    public sealed class MDDGraph
    {
        public MDDGraph(int numberOfVariables)
        {
            if (numberOfVariables < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfVariables), numberOfVariables, "Can't be negative");
            }
            NumberOfVariables = numberOfVariables;
            TerminalMddLevel = new MDDTerminalLevel();
            MDDLevel level = TerminalMddLevel;
            for (int variable = 0; variable < numberOfVariables; variable++)
            {
                level = new MDDVariable(level, TerminalMddLevel.TerminalZero);
            }
            TopMddLevel = level;
        }

        public int NumberOfVariables { get; }

        /// <summary>The level of variable NumberOfVariables - 1, where the roots are.</summary>
        public MDDLevel TopMddLevel { get; }

        public MDDTerminalLevel TerminalMddLevel { get; }

        /// <summary>An empty node to fill and then check in on its level.</summary>
        public static DDNode<MDDEdge> CreateNonterminalNode() => new DDNode<MDDEdge>();
    }

    /// <summary>
    /// A level of an <see cref="MDDGraph"/>. The set operations take and return nodes of this level and descend one
    /// level per step; null and the zero terminal are the empty set.
    /// </summary>
    public abstract class MDDLevel
    {
        private readonly UniqueTable<MDDEdge> table;

        internal MDDLevel(MDDLevel lowerLevel, DDNode<MDDEdge> terminalZero)
        {
            LowerMddLevel = lowerLevel;
            table = new UniqueTable<MDDEdge>(this, lowerLevel, terminalZero);
        }

        /// <summary>The level right below; null for the terminal level.</summary>
        public MDDLevel LowerMddLevel { get; }

        /// <summary>
        /// Merges the node into the level's unique table and returns the node to use from now on: an equal node
        /// already checked in, or this node, which can no longer be changed. A node with only empty edges becomes the
        /// zero terminal. The flag has no effect in this stand-in; every caller passes false.
        /// </summary>
        public virtual DDNode<MDDEdge> CheckIn(DDNode<MDDEdge> node, bool flag)
        {
            return table.CheckIn(node);
        }

        /// <summary>The states in both sets.</summary>
        public DDNode<MDDEdge> Intersect(DDNode<MDDEdge> a, DDNode<MDDEdge> b)
        {
            table.CheckOnLevel(a, nameof(a));
            table.CheckOnLevel(b, nameof(b));
            return Apply(false, a, b, new Dictionary<(DDNode<MDDEdge>, DDNode<MDDEdge>), DDNode<MDDEdge>>());
        }

        /// <summary>The states in <paramref name="a"/> but not in <paramref name="b"/>.</summary>
        public DDNode<MDDEdge> Minus(DDNode<MDDEdge> a, DDNode<MDDEdge> b)
        {
            table.CheckOnLevel(a, nameof(a));
            table.CheckOnLevel(b, nameof(b));
            return Apply(true, a, b, new Dictionary<(DDNode<MDDEdge>, DDNode<MDDEdge>), DDNode<MDDEdge>>());
        }

        private DDNode<MDDEdge> Apply(bool minus, DDNode<MDDEdge> a, DDNode<MDDEdge> b,
            Dictionary<(DDNode<MDDEdge>, DDNode<MDDEdge>), DDNode<MDDEdge>> memo)
        {
            var terminalZero = table.TerminalZero;
            if (table.IsEmpty(a))
            {
                return terminalZero;
            }
            if (table.IsEmpty(b))
            {
                return minus ? a : terminalZero;
            }
            if (a == b)
            {
                return minus ? terminalZero : a;
            }
            if (LowerMddLevel == null)
            {
                throw new InvalidOperationException("Two different nonempty terminals");
            }

            DDNode<MDDEdge> result;
            if (memo.TryGetValue((a, b), out result))
            {
                return result;
            }
            var node = MDDGraph.CreateNonterminalNode();
            int maximalKey = minus ? a.CurrentMaximalKey : Math.Min(a.CurrentMaximalKey, b.CurrentMaximalKey);
            for (int key = 0; key <= maximalKey; key++)
            {
                var child = LowerMddLevel.Apply(minus, a[key].Node, b[key].Node, memo);
                if (child != terminalZero)
                {
                    node[key] = MDDEdge.Create(child);
                }
            }
            result = table.CheckIn(node);
            memo.Add((a, b), result);
            return result;
        }
    }

    /// <summary>The level of one variable (component); every nonterminal level is one.</summary>
    public sealed class MDDVariable : MDDLevel
    {
        internal MDDVariable(MDDLevel lowerLevel, DDNode<MDDEdge> terminalZero)
            : base(lowerLevel, terminalZero)
        {
        }
    }

    /// <summary>The level below variable 0, holding the two terminals of its graph.</summary>
    public sealed class MDDTerminalLevel : MDDLevel
    {
        internal MDDTerminalLevel()
            : this(new DDNode<MDDEdge>())
        {
        }

        private MDDTerminalLevel(DDNode<MDDEdge> terminalZero)
            : base(null, terminalZero)
        {
            TerminalZero = terminalZero;
            TerminalOne = new DDNode<MDDEdge>();
            terminalZero.Freeze(this);
            TerminalOne.Freeze(this);
        }

        /// <summary>The empty set; any edge may lead here.</summary>
        public DDNode<MDDEdge> TerminalZero { get; }

        /// <summary>The accepting terminal, a child of variable 0 nodes only.</summary>
        public DDNode<MDDEdge> TerminalOne { get; }

        public override DDNode<MDDEdge> CheckIn(DDNode<MDDEdge> node, bool flag)
        {
            if (node == TerminalZero || node == TerminalOne)
            {
                return node;
            }
            throw new InvalidOperationException("The terminal level holds only its two terminals");
        }
    }
}
