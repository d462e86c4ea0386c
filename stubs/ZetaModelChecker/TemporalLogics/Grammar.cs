// Stand-in for ZetaModelChecker (not available): the syntax of arithmetic expressions, read by a
// hand-written recursive-descent parser. Written from the analysis library's callers, which see
// only FunctionContext (ID(), _Expressions, _expr) and ExprContext.Accept.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace ZetaModelChecker.TemporalLogics.Grammars
{
    /// <summary>
    /// Turns a text into a syntax tree; names and calls are resolved later, when an
    /// <see cref="ArithmeticParser"/> visits the tree.
    /// <code>
    /// expr   := term (('+' | '-') term)*
    /// term   := unary (('*' | '/') unary)*
    /// unary  := ('-' | '+') unary | atom
    /// atom   := NUMBER | NAME | ID ('(' | '[') [expr (',' expr)*] (')' | ']') | '(' expr ')'
    /// NUMBER := (digits ['.' [digits]] | '.' digits) [('e' | 'E') ['+' | '-'] digits]
    /// ID     := (letter | '_') (letter | digit | '_' | '.')*
    /// NAME   := ID | '...' | "..."   (a quote inside is doubled)
    /// </code>
    /// </summary>
    public static class ArithmeticExpressionParser
    {
        private const string Id = @"[\p{L}_][\p{L}\p{Nd}_.]*";

        private static readonly Regex Token = new Regex(@"\G\s*(?<t>(?<n>(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][-+]?[0-9]+)?)|(?<i>" + Id + @")|'(?<q>(?:[^']|'')*)'|""(?<q>(?:[^""]|"""")*)""|(?<o>[-+*/()\[\],]))");

        private static readonly Regex PlainName = new Regex(@"^" + Id + @"\z");

        internal enum Kind
        {
            Number,
            Name,
            Function,
            Sum,
            Product,
            Negate,
        }

        /// <summary>A node of the syntax tree.</summary>
        public class ExprContext
        {
            internal ExprContext(Kind kind, string text, List<ExprContext> operands = null, string operators = null)
            {
                NodeKind = kind;
                Text = text;
                Operands = operands;
                Operators = operators;
            }

            internal Kind NodeKind { get; }

            internal string Text { get; }

            internal List<ExprContext> Operands { get; }

            /// <summary>For sums and products, the operator before each operand but the first.</summary>
            internal string Operators { get; }

            /// <summary>Builds the expression with the names and functions <paramref name="visitor"/> knows.</summary>
            public Expression Accept(ArithmeticParser visitor) => visitor.Visit(this);
        }

        /// <summary>A call, as handed to the function builders.</summary>
        public sealed class FunctionContext : ExprContext
        {
            internal FunctionContext(string name, List<ExprContext> arguments)
                : base(Kind.Function, name, arguments)
            {
                _Expressions = arguments;
                _expr = arguments.LastOrDefault();
            }

            /// <summary>The arguments.</summary>
            public IList<ExprContext> _Expressions;

            /// <summary>The last (for one-argument functions the only) argument.</summary>
            public ExprContext _expr;

            public TerminalNode ID() => new TerminalNode(Text);
        }

        /// <summary>The function name of a call.</summary>
        public sealed class TerminalNode
        {
            private readonly string text;

            internal TerminalNode(string text)
            {
                this.text = text;
            }

            public string GetText() => text;
        }

        /// <summary>True when <paramref name="name"/> needs no quotes.</summary>
        internal static bool IsPlainName(string name) => PlainName.IsMatch(name);

        internal static ExprContext Parse(string text)
        {
            var tokens = new List<Match>();
            for (Match m = Token.Match(text); m.Success; m = Token.Match(text, m.Index + m.Length))
            {
                tokens.Add(m);
            }

            int end = tokens.Count == 0 ? 0 : tokens[tokens.Count - 1].Index + tokens[tokens.Count - 1].Length;
            if (text.Substring(end).Trim().Length > 0)
            {
                throw new FormatException("Arithmetic expression \"" + text + "\": unexpected character at position " + (text.Length - text.Substring(end).TrimStart().Length));
            }

            var reader = new Reader(text, tokens);
            ExprContext result = reader.Expr();
            reader.Expect(null);
            return result;
        }

        /// <summary>The recursive-descent parser over the tokens.</summary>
        private sealed class Reader
        {
            private readonly string text;
            private readonly List<Match> tokens;
            private int next;

            public Reader(string text, List<Match> tokens)
            {
                this.text = text;
                this.tokens = tokens;
            }

            /// <summary>The operator of the next token, or null for the end and for other tokens.</summary>
            private string Peek() => next < tokens.Count && tokens[next].Groups["o"].Success ? tokens[next].Groups["o"].Value : null;

            private bool Accept(string op)
            {
                bool found = op != null && Peek() == op;
                next += found ? 1 : 0;
                return found;
            }

            public void Expect(string op)
            {
                if (op == null ? next < tokens.Count : !Accept(op))
                {
                    throw Error(op == null ? "the end" : "'" + op + "'");
                }
            }

            private FormatException Error(string expected)
            {
                Group found = next < tokens.Count ? tokens[next].Groups["t"] : null;
                return new FormatException("Arithmetic expression \"" + text + "\": expected " + expected + " but found " + (found == null ? "the end" : "'" + found.Value + "' at position " + found.Index));
            }

            public ExprContext Expr() => Chain(Kind.Sum, "+", "-", Term);

            private ExprContext Term() => Chain(Kind.Product, "*", "/", Unary);

            private ExprContext Chain(Kind kind, string first, string second, Func<ExprContext> operand)
            {
                var operands = new List<ExprContext> { operand() };
                string operators = string.Empty;
                while (Peek() == first || Peek() == second)
                {
                    operators += tokens[next++].Groups["o"].Value;
                    operands.Add(operand());
                }

                return operands.Count == 1 ? operands[0] : new ExprContext(kind, null, operands, operators);
            }

            private ExprContext Unary()
            {
                if (Accept("-"))
                {
                    return new ExprContext(Kind.Negate, null, new List<ExprContext> { Unary() });
                }

                return Accept("+") ? Unary() : Atom();
            }

            private ExprContext Atom()
            {
                if (Accept("("))
                {
                    ExprContext inner = Expr();
                    Expect(")");
                    return inner;
                }

                if (next == tokens.Count || Peek() != null)
                {
                    throw Error("a number, a name or '('");
                }

                Match token = tokens[next++];
                if (token.Groups["n"].Success)
                {
                    return new ExprContext(Kind.Number, token.Groups["n"].Value);
                }

                if (token.Groups["q"].Success)
                {
                    string quote = token.Groups["t"].Value.Substring(0, 1);
                    return new ExprContext(Kind.Name, token.Groups["q"].Value.Replace(quote + quote, quote));
                }

                string close = Accept("(") ? ")" : Accept("[") ? "]" : null;
                if (close == null)
                {
                    return new ExprContext(Kind.Name, token.Groups["i"].Value);
                }

                var arguments = new List<ExprContext>();
                if (!Accept(close))
                {
                    do
                    {
                        arguments.Add(Expr());
                    }
                    while (Accept(","));
                    Expect(close);
                }

                return new FunctionContext(token.Groups["i"].Value, arguments);
            }
        }
    }
}
