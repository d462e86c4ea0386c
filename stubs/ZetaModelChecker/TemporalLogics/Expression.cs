// Stand-in for ZetaModelChecker (not available): the arithmetic expression tree that the analysis
// library builds its symbolic results from. Written from the library's callers.
using System.Collections.Generic;
using System.Text;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;

namespace ZetaModelChecker.TemporalLogics.Common.ExpressionTree
{
    /// <summary>
    /// An immutable arithmetic expression. The operators only build nodes and simplify nothing; sums
    /// and products are kept flat, so that long chains of <c>+=</c> stay shallow.
    /// </summary>
    public abstract class Expression
    {
        private int hash;

        public abstract T Accept<T>(IExpressionVisitor<T> visitor);

        /// <summary>True for a constant zero.</summary>
        public virtual bool IsZero() => false;

        public static Expression operator +(Expression left, Expression right) => new Add(Terms(left, right));

        public static Expression operator -(Expression left, Expression right) => new Add(Terms(left, new Negate(right)));

        public static Expression operator *(Expression left, Expression right) => new Multiply(left, right);

        public static Expression operator /(Expression left, Expression right) => new Divide(left, right);

        public static Expression operator -(Expression operand) => new Negate(operand);

        private static List<Expression> Terms(Expression left, Expression right)
        {
            var terms = new List<Expression>();
            foreach (var e in new[] { left, right })
            {
                if (e is Add add)
                {
                    terms.AddRange(add.Terms);
                }
                else
                {
                    terms.Add(e);
                }
            }

            return terms;
        }

        /// <summary>Binding strength used by <see cref="ToString"/>: sum 1, product 2, unary 3, atom 4.</summary>
        internal abstract int Precedence { get; }

        protected abstract bool EqualsNode(Expression other);

        protected abstract int ComputeHashCode();

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj) || obj is Expression other && GetHashCode() == other.GetHashCode() && StackGuard.Run(EqualsNode, other);
        }

        public override int GetHashCode()
        {
            if (hash == 0)
            {
                int h = StackGuard.Run(_ => ComputeHashCode(), 0);
                hash = h == 0 ? 1 : h;
            }

            return hash;
        }

        /// <summary>Readable infix form in the invariant culture, which the parser reads back.</summary>
        public sealed override string ToString()
        {
            var text = new StringBuilder();
            Write(text, 0);
            return text.ToString();
        }

        /// <summary>Appends the infix form, in parentheses when the node binds less strongly than <paramref name="precedence"/>.</summary>
        internal void Write(StringBuilder text, int precedence)
        {
            bool parentheses = Precedence < precedence;
            text.Append(parentheses ? "(" : string.Empty);
            StackGuard.Run(t =>
            {
                WriteNode(t);
                return 0;
            }, text);
            text.Append(parentheses ? ")" : string.Empty);
        }

        /// <summary>Appends the infix form of this node, its operands written with <see cref="Write"/>.</summary>
        internal abstract void WriteNode(StringBuilder text);
    }

    /// <summary>
    /// Visits the nodes of an <see cref="Expression"/>.
    /// </summary>
    public interface IExpressionVisitor<T>
    {
        T Visit(ConstantValue expression);
        T Visit(BigConstantValue expression);
        T Visit(VariableReference expression);
        T Visit(Function expression);
        T Visit(Add expression);
        T Visit(Multiply expression);
        T Visit(Divide expression);
        T Visit(Negate expression);
    }
}
