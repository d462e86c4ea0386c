// Stand-in for the ZetaModelChecker decision-diagram library (not available): quasi-reduced edge-valued decision
// diagrams that map states to indices. Written from the analysis library's callers.
using System;
using System.Collections.Generic;
using ZetaModelChecker.DecisionDiagrams.DD;

namespace ZetaModelChecker.DecisionDiagrams.EDD
{
    /// <summary>
    /// An EDD edge: the target node and a label. The value of a state is the sum of the labels along its path. The
    /// default edge is the empty set.
    /// </summary>
    public readonly struct EDDEdge : IDDEdge<EDDEdge>
    {
        private EDDEdge(DDNode<EDDEdge> node, long label)
        {
            Node = node;
            Label = label;
        }

        public DDNode<EDDEdge> Node { get; }

        public long Label { get; }

        public static EDDEdge Create(DDNode<EDDEdge> node, long label) => new EDDEdge(node, label);

        public bool Equals(EDDEdge other) => ReferenceEquals(Node, other.Node) && Label == other.Label;

        public override bool Equals(object obj) => obj is EDDEdge other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Node, Label);
    }

    /// <summary>
    /// A graph of quasi-reduced EDDs over a fixed variable order: variable 0 is the lowest level, right above the
    /// terminal level, and every edge goes exactly one level down, except edges to the zero terminal.
    /// </summary>
    public sealed class EDDGraph
    {
        public EDDGraph(int numberOfVariables)
        {
            if (numberOfVariables < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(numberOfVariables), numberOfVariables, "Can't be negative");
            }
            NumberOfVariables = numberOfVariables;
            TerminalEddLevel = new EDDTerminalLevel();
            EDDLevel level = TerminalEddLevel;
            for (int variable = 0; variable < numberOfVariables; variable++)
            {
                var upper = new EDDLevel(level, TerminalEddLevel.TerminalZero);
                level.UpperEddLevel = upper;
                level = upper;
            }
            TopEddLevel = level;
        }

        public int NumberOfVariables { get; }

        /// <summary>The level of variable NumberOfVariables - 1, where the roots are.</summary>
        public EDDLevel TopEddLevel { get; }

        public EDDTerminalLevel TerminalEddLevel { get; }

        /// <summary>An empty node to fill and then check in on its level.</summary>
        public static DDNode<EDDEdge> CreateNonterminalNode() => new DDNode<EDDEdge>();
    }

    /// <summary>A level of an <see cref="EDDGraph"/>; the nonterminal levels are instances of this class.</summary>
    public class EDDLevel
    {
        private readonly UniqueTable<EDDEdge> table;

        internal EDDLevel(EDDLevel lowerLevel, DDNode<EDDEdge> terminalZero)
        {
            LowerEddLevel = lowerLevel;
            table = new UniqueTable<EDDEdge>(this, lowerLevel, terminalZero);
        }

        /// <summary>The level right below; null for the terminal level.</summary>
        public EDDLevel LowerEddLevel { get; }

        /// <summary>The level right above; null for the top level.</summary>
        public EDDLevel UpperEddLevel { get; internal set; }

        /// <summary>
        /// Merges the node into the level's unique table and returns the node to use from now on: an equal node (same
        /// children, equal labels on the nonempty edges) already checked in, or this node, which can no longer be
        /// changed. A node with only empty edges becomes the zero terminal. Labels are never changed. The flag has no
        /// effect in this stand-in; every caller passes false.
        /// </summary>
        public virtual DDNode<EDDEdge> CheckIn(DDNode<EDDEdge> node, bool flag)
        {
            return table.CheckIn(node);
        }

        /// <summary>
        /// The union of two edges of this level with disjoint state sets: each state keeps the value it has in the
        /// operand that contains it. The result has label 0 (below the terminal level), the offsets being pushed down
        /// onto the child edges.
        /// </summary>
        public EDDEdge DisjoinUnion(EDDEdge a, EDDEdge b)
        {
            table.CheckOnLevel(a.Node, nameof(a));
            table.CheckOnLevel(b.Node, nameof(b));
            var result = Union(a, b, new Dictionary<(DDNode<EDDEdge>, long, DDNode<EDDEdge>, long), EDDEdge>());
            if (table.IsEmpty(result.Node))
            {
                return EDDEdge.Create(table.TerminalZero, 0);
            }
            if (result.Label == 0 || LowerEddLevel == null)
            {
                return result;
            }
            var node = EDDGraph.CreateNonterminalNode();
            for (int key = 0; key <= result.Node.CurrentMaximalKey; key++)
            {
                var edge = result.Node[key];
                if (!table.IsEmpty(edge.Node))
                {
                    node[key] = EDDEdge.Create(edge.Node, edge.Label + result.Label);
                }
            }
            return EDDEdge.Create(table.CheckIn(node), 0);
        }

        private EDDEdge Union(EDDEdge a, EDDEdge b, Dictionary<(DDNode<EDDEdge>, long, DDNode<EDDEdge>, long), EDDEdge> memo)
        {
            if (table.IsEmpty(a.Node))
            {
                return b;
            }
            if (table.IsEmpty(b.Node))
            {
                return a;
            }
            if (LowerEddLevel == null)
            {
                throw new ArgumentException("The operands of DisjoinUnion share a state");
            }

            var memoKey = (a.Node, a.Label, b.Node, b.Label);
            EDDEdge result;
            if (memo.TryGetValue(memoKey, out result))
            {
                return result;
            }
            var node = EDDGraph.CreateNonterminalNode();
            int maximalKey = Math.Max(a.Node.CurrentMaximalKey, b.Node.CurrentMaximalKey);
            for (int key = 0; key <= maximalKey; key++)
            {
                var aChild = a.Node[key];
                var bChild = b.Node[key];
                var child = LowerEddLevel.Union(EDDEdge.Create(aChild.Node, a.Label + aChild.Label),
                    EDDEdge.Create(bChild.Node, b.Label + bChild.Label), memo);
                if (!table.IsEmpty(child.Node))
                {
                    node[key] = child;
                }
            }
            result = EDDEdge.Create(table.CheckIn(node), 0);
            memo.Add(memoKey, result);
            return result;
        }
    }

    /// <summary>The level below variable 0, holding the two terminals of its graph.</summary>
    public sealed class EDDTerminalLevel : EDDLevel
    {
        internal EDDTerminalLevel()
            : this(new DDNode<EDDEdge>())
        {
        }

        private EDDTerminalLevel(DDNode<EDDEdge> terminalZero)
            : base(null, terminalZero)
        {
            TerminalZero = terminalZero;
            TerminalOne = new DDNode<EDDEdge>();
            terminalZero.Freeze(this);
            TerminalOne.Freeze(this);
        }

        /// <summary>The empty set; any edge may lead here.</summary>
        public DDNode<EDDEdge> TerminalZero { get; }

        /// <summary>The accepting terminal, a child of variable 0 nodes only.</summary>
        public DDNode<EDDEdge> TerminalOne { get; }

        public override DDNode<EDDEdge> CheckIn(DDNode<EDDEdge> node, bool flag)
        {
            if (node == TerminalZero || node == TerminalOne)
            {
                return node;
            }
            throw new InvalidOperationException("The terminal level holds only its two terminals");
        }
    }
}
