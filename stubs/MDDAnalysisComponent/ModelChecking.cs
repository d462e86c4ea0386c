// Stand-in for MDDAnalysisComponent (not available): CTL model checking over a state space MDD.
// Written from the analysis library's callers. Formulas are evaluated on the states of the
// given state space; successors come from the groups' local maps (the product firing rule).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MDDAnalysisComponent.DecDiagPackage.MDDPackage;
using MDDAnalysisComponent.Truc.Group;
using MDDAnalysisComponent.Truc.Groups;

namespace MDDAnalysisComponent.Truc.OperationData.ModelChecking
{
    /// <summary>
    /// Grammar: f := g ['->' f]; g := h {'|' h}; h := u {'&amp;' u};
    /// u := '!' u | (EX|AX|EF|AF|EG|AG) u | (E|A) '[' f 'U' f ']' | '(' f ')' | true | false | '*' | x cmp x,
    /// where x is a place name (or id) or an integer and cmp is one of &lt; &lt;= = == != &gt;= &gt;.
    /// A deadlock state has no successor: EX is false and AX true there; paths are maximal.
    /// </summary>
    public class MDDModelChecking
    {
        private readonly KMGroups groups;
        private readonly MDD stateSpace;
        private readonly PetriNetBase.PetriNet net;
        private List<int[]> states;
        private int[][][] relation;

        public MDDModelChecking(KMGroups groups, MDD stateSpace, PetriNetBase.PetriNet net)
        {
            this.groups = groups ?? throw new ArgumentNullException(nameof(groups));
            this.stateSpace = stateSpace ?? throw new ArgumentNullException(nameof(stateSpace));
            this.net = net ?? throw new ArgumentNullException(nameof(net));
            if (stateSpace.LevelsDescriptor.LevelCount != groups.GroupCount)
            {
                throw new ArgumentException("The state space MDD and the groups have different level counts.");
            }
        }

        internal KMGroups Groups => groups;

        internal int VariableCount => groups.GroupCount - 1;

        /// <summary>The states of the state space, as tuples of local states (index = variable).</summary>
        internal List<int[]> States => states ??= EnumerateStates();

        /// <summary>Distinct successors of each state (indices into States).</summary>
        internal int[][] Successors => (relation ??= ComputeTransitionRelation())[0];

        internal int[][] Predecessors => (relation ??= ComputeTransitionRelation())[1];

        /// <summary>Parses a CTL formula; throws FormatException when it cannot.</summary>
        public CtlExpressionTree BuildCtlExpressionTree(string ctl) => new CtlExpressionTree(this, new CtlParser(ctl, PlacesByName()).Parse());

        internal MDD BuildResult(bool[] satisfied) =>
            MDD.FromTuples(States.Where((s, i) => satisfied[i]).ToList(), VariableCount);

        /// <summary>Places by hierarchical name, then by id (first wins): their group and the place.</summary>
        private Dictionary<string, Tuple<int, PetriNetBase.Place>> PlacesByName()
        {
            var result = new Dictionary<string, Tuple<int, PetriNetBase.Place>>();
            foreach (bool byId in new[] { false, true })
            {
                for (int g = 1; g < groups.GroupCount; g++)
                {
                    foreach (PetriNetBase.Place place in groups.GetGroup(g).Places)
                    {
                        result.TryAdd(byId ? place.Id : place.HierarchicalName, Tuple.Create(g, place));
                    }
                }
            }

            return result;
        }

        private List<int[]> EnumerateStates()
        {
            var result = new List<int[]>();
            var tuple = new int[VariableCount];

            void Walk(MDDNode node, int variable)
            {
                if (variable < 0)
                {
                    if (node == stateSpace.LevelsDescriptor.TerminalONE)
                    {
                        result.Add((int[])tuple.Clone());
                    }

                    return;
                }

                for (int i = 0; i < node.EdgeCount; i++)
                {
                    if (node[i] != null && !node[i].IsZeroNode)
                    {
                        tuple[variable] = i;
                        Walk(node[i], variable - 1);
                    }
                }
            }

            if (!stateSpace.Root.IsZeroNode)
            {
                Walk(stateSpace.Root, VariableCount - 1);
            }

            return result;
        }

        private int[][][] ComputeTransitionRelation()
        {
            // Per transition, the components it touches with their local maps; the others keep their state.
            var touched = net.GetTransitions().Select(t => Enumerable.Range(0, VariableCount)
                .Select(c => Tuple.Create(c, groups.GetGroup(c + 1).GetKroeneckerMatrix(t))).Where(m => m.Item2 != null).ToArray()).ToArray();
            var index = new Dictionary<int[], int>(IntArrayComparer.Instance);
            for (int s = 0; s < States.Count; s++)
            {
                index.Add(States[s], s);
            }

            var successors = new int[States.Count][];
            var incoming = Enumerable.Range(0, States.Count).Select(s => new List<int>()).ToArray();
            var next = new int[VariableCount];
            var targets = new List<int>();
            for (int s = 0; s < States.Count; s++)
            {
                targets.Clear();
                foreach (Tuple<int, KroeneckerMatrix>[] maps in touched)
                {
                    Array.Copy(States[s], next, VariableCount);
                    bool enabled = true;
                    foreach (Tuple<int, KroeneckerMatrix> map in maps)
                    {
                        next[map.Item1] = map.Item2.GetToItem(next[map.Item1]);
                        enabled &= next[map.Item1] >= 0;
                    }

                    if (enabled && index.TryGetValue(next, out int target) && !targets.Contains(target))
                    {
                        targets.Add(target);
                        incoming[target].Add(s);
                    }
                }

                successors[s] = targets.ToArray();
            }

            return new[] { successors, incoming.Select(l => l.ToArray()).ToArray() };
        }
    }

    /// <summary>A parsed CTL formula, bound to the state space it was built for.</summary>
    public sealed class CtlExpressionTree
    {
        private readonly MDDModelChecking checker;
        private readonly CtlFormula root;

        internal CtlExpressionTree(MDDModelChecking checker, CtlFormula root)
        {
            this.checker = checker;
            this.root = root;
        }

        /// <summary>The states of the state space that satisfy the formula, on the same levels.</summary>
        public MDD CalculateMDD() => checker.BuildResult(root.Evaluate(checker));
    }

    /// <summary>An integer operand: a constant or the token count of a place.</summary>
    internal sealed class CtlOperand
    {
        internal int Constant;
        internal int Group;
        internal PetriNetBase.Place Place;

        internal int Value(KMGroups groups, int[] state) =>
            Place == null ? Constant : groups.GetGroup(Group).GetTokenCount(state[Group - 1], Place);
    }

    internal sealed class CtlFormula
    {
        internal string Operator;
        internal CtlFormula Left;
        internal CtlFormula Right;
        internal CtlOperand A;
        internal CtlOperand B;

        internal bool[] Evaluate(MDDModelChecking mc)
        {
            int n = mc.States.Count;
            switch (Operator)
            {
                case "true":
                case "false":
                    return Enumerable.Repeat(Operator == "true", n).ToArray();
                case "!":
                    return Left.Evaluate(mc).Select(b => !b).ToArray();
                case "&":
                case "|":
                case "->":
                    bool[] l = Left.Evaluate(mc);
                    bool[] r = Right.Evaluate(mc);
                    return Enumerable.Range(0, n).Select(i => Operator == "&" ? l[i] && r[i] : Operator == "|" ? l[i] || r[i] : !l[i] || r[i]).ToArray();
                case "EX":
                    bool[] ex = Left.Evaluate(mc);
                    return mc.Successors.Select(succ => succ.Any(s => ex[s])).ToArray();
                case "AX":
                    bool[] ax = Left.Evaluate(mc);
                    return mc.Successors.Select(succ => succ.All(s => ax[s])).ToArray();
                case "EF":
                    return Until(mc, Enumerable.Repeat(true, n).ToArray(), Left.Evaluate(mc), false);
                case "AF":
                    return Until(mc, Enumerable.Repeat(true, n).ToArray(), Left.Evaluate(mc), true);
                case "EU":
                    return Until(mc, Left.Evaluate(mc), Right.Evaluate(mc), false);
                case "AU":
                    return Until(mc, Left.Evaluate(mc), Right.Evaluate(mc), true);
                case "EG":
                    return Globally(mc, Left.Evaluate(mc));
                case "AG":
                    bool[] notF = Left.Evaluate(mc).Select(b => !b).ToArray();
                    return Until(mc, Enumerable.Repeat(true, n).ToArray(), notF, false).Select(b => !b).ToArray();
                default:
                    return mc.States.Select(s => Compare(A.Value(mc.Groups, s), B.Value(mc.Groups, s))).ToArray();
            }
        }

        private bool Compare(int a, int b) => Operator switch
        {
            "<" => a < b,
            "<=" => a <= b,
            ">" => a > b,
            ">=" => a >= b,
            "!=" => a != b,
            _ => a == b,
        };

        /// <summary>
        /// E[f U g] (least fixpoint, backwards from g through f); A[f U g] counts the successors
        /// not yet known to satisfy it, and a deadlock state satisfies it only through g.
        /// </summary>
        private static bool[] Until(MDDModelChecking mc, bool[] f, bool[] g, bool universal)
        {
            bool[] result = (bool[])g.Clone();
            int[] pending = mc.Successors.Select(s => s.Length).ToArray();
            var work = new Queue<int>(Enumerable.Range(0, g.Length).Where(s => g[s]));
            while (work.Count > 0)
            {
                foreach (int p in mc.Predecessors[work.Dequeue()])
                {
                    if (!result[p] && f[p] && (!universal || --pending[p] == 0))
                    {
                        result[p] = true;
                        work.Enqueue(p);
                    }
                }
            }

            return result;
        }

        /// <summary>EG f (greatest fixpoint): drop f-states whose successors all left the set; deadlocks stay.</summary>
        private static bool[] Globally(MDDModelChecking mc, bool[] f)
        {
            bool[] result = (bool[])f.Clone();
            int[] inside = mc.Successors.Select(s => s.Count(t => f[t])).ToArray();
            var work = new Queue<int>();
            for (int s = 0; s < f.Length; s++)
            {
                if (f[s] && inside[s] == 0 && mc.Successors[s].Length > 0)
                {
                    result[s] = false;
                    work.Enqueue(s);
                }
            }

            while (work.Count > 0)
            {
                foreach (int p in mc.Predecessors[work.Dequeue()])
                {
                    if (result[p] && --inside[p] == 0)
                    {
                        result[p] = false;
                        work.Enqueue(p);
                    }
                }
            }

            return result;
        }
    }

    /// <summary>Recursive-descent parser for the grammar on MDDModelChecking.</summary>
    internal sealed class CtlParser
    {
        private static readonly string[] Symbols = { "->", "<=", ">=", "==", "!=", "&&", "||", "<", ">", "=", "!", "&", "|", "(", ")", "[", "]", "*" };
        private static readonly string[] Comparisons = { "<", "<=", "=", "==", "!=", ">=", ">" };
        private static readonly string[] Unary = { "EX", "AX", "EF", "AF", "EG", "AG" };

        private readonly string text;
        private readonly Dictionary<string, Tuple<int, PetriNetBase.Place>> places;
        private readonly List<string> tokens = new List<string>();
        private readonly List<bool> quoted = new List<bool>();
        private int position;

        internal CtlParser(string text, Dictionary<string, Tuple<int, PetriNetBase.Place>> places)
        {
            this.text = text ?? throw new FormatException("The CTL formula is null.");
            this.places = places;
            Tokenize();
        }

        internal CtlFormula Parse()
        {
            CtlFormula formula = ParseImplication();
            if (position < tokens.Count)
            {
                throw Error("Unexpected '" + tokens[position] + "'");
            }

            return formula;
        }

        private string Peek(int ahead = 0) => position + ahead < tokens.Count ? tokens[position + ahead] : null;

        private bool IsWord(int ahead = 0) =>
            Peek(ahead) != null && (quoted[position + ahead] || !Symbols.Contains(Peek(ahead)));

        private bool Accept(params string[] symbols)
        {
            if (Peek() != null && !quoted[position] && symbols.Contains(Peek()))
            {
                position++;
                return true;
            }

            return false;
        }

        private void Expect(string symbol)
        {
            if (!Accept(symbol))
            {
                throw Error("Expected '" + symbol + "'");
            }
        }

        private CtlFormula ParseImplication()
        {
            CtlFormula left = ParseBinary("|", "||");
            return Accept("->") ? new CtlFormula { Operator = "->", Left = left, Right = ParseImplication() } : left;
        }

        private CtlFormula ParseBinary(params string[] symbols)
        {
            bool isOr = symbols[0] == "|";
            CtlFormula left = isOr ? ParseBinary("&", "&&") : ParseUnary();
            while (Accept(symbols))
            {
                left = new CtlFormula { Operator = symbols[0], Left = left, Right = isOr ? ParseBinary("&", "&&") : ParseUnary() };
            }

            return left;
        }

        private CtlFormula ParseUnary()
        {
            // A word followed by a comparison is always an operand, even if it looks like a keyword.
            bool keyword = IsWord() && !quoted[position] && !Comparisons.Contains(Peek(1));
            if (Accept("!"))
            {
                return new CtlFormula { Operator = "!", Left = ParseUnary() };
            }

            if (keyword && Unary.Contains(Peek()))
            {
                string op = tokens[position++];
                return new CtlFormula { Operator = op, Left = ParseUnary() };
            }

            if (keyword && (Peek() == "E" || Peek() == "A") && Peek(1) == "[")
            {
                string op = tokens[position] + "U";
                position += 2;
                CtlFormula left = ParseImplication();
                if (!IsWord() || Peek() != "U")
                {
                    throw Error("Expected 'U'");
                }

                position++;
                CtlFormula right = ParseImplication();
                Expect("]");
                return new CtlFormula { Operator = op, Left = left, Right = right };
            }

            if (Accept("("))
            {
                CtlFormula inner = ParseImplication();
                Expect(")");
                return inner;
            }

            if (Peek() == "*" && !Comparisons.Contains(Peek(1)))
            {
                position++;
                return new CtlFormula { Operator = "true" };
            }

            if (keyword && (Peek().ToLowerInvariant() == "true" || Peek().ToLowerInvariant() == "false"))
            {
                return new CtlFormula { Operator = tokens[position++].ToLowerInvariant() };
            }

            CtlOperand a = ParseOperand();
            if (Peek() == null || !Comparisons.Contains(Peek()))
            {
                throw Error("Expected a comparison");
            }

            string comparison = tokens[position++];
            return new CtlFormula { Operator = comparison, A = a, B = ParseOperand() };
        }

        private CtlOperand ParseOperand()
        {
            if (!IsWord())
            {
                throw Error("Expected a place name or a number");
            }

            string word = tokens[position];
            bool isQuoted = quoted[position++];
            if (!isQuoted && int.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value))
            {
                return new CtlOperand { Constant = value };
            }

            if (!places.TryGetValue(word, out Tuple<int, PetriNetBase.Place> place))
            {
                throw Error("Unknown place '" + word + "'");
            }

            return new CtlOperand { Group = place.Item1, Place = place.Item2 };
        }

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '.';

        private void Tokenize()
        {
            // Names that are not plain words (spaces, dashes, ...) are matched as a whole, longest first.
            string[] special = places.Keys.Where(n => n.Length > 0 && !n.All(IsWordChar)).OrderByDescending(n => n.Length).ToArray();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                string name = special.FirstOrDefault(n => string.CompareOrdinal(text, i, n, 0, n.Length) == 0
                    && (i + n.Length == text.Length || !IsWordChar(text[i + n.Length]) || !IsWordChar(n[n.Length - 1])));
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (name != null || c == '"')
                {
                    int end = name != null ? i + name.Length : text.IndexOf('"', i + 1);
                    if (end < 0)
                    {
                        throw new FormatException("Unterminated quoted name in CTL formula '" + text + "'.");
                    }

                    Add(name ?? text.Substring(i + 1, end - i - 1), true);
                    i = name != null ? end : end + 1;
                }
                else if (IsWordChar(c) || (c == '-' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    int start = i++;
                    while (i < text.Length && IsWordChar(text[i]))
                    {
                        i++;
                    }

                    Add(text.Substring(start, i - start), false);
                }
                else
                {
                    string symbol = Symbols.FirstOrDefault(s => string.CompareOrdinal(text, i, s, 0, s.Length) == 0);
                    if (symbol == null)
                    {
                        throw new FormatException("Unexpected character '" + c + "' at " + i + " in CTL formula '" + text + "'.");
                    }

                    Add(symbol, false);
                    i += symbol.Length;
                }
            }
        }

        private void Add(string token, bool isQuoted)
        {
            tokens.Add(token);
            quoted.Add(isQuoted);
        }

        private FormatException Error(string message) =>
            new FormatException(message + " at token " + (position + 1) + " of CTL formula '" + text + "'.");
    }
}
