// Stand-in for ZetaModelChecker (not available): the nodes of the arithmetic expression tree.
// Written from the analysis library's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PeterO.Numbers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Grammars;

namespace ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree
{
    /// <summary>A double constant.</summary>
    public class ConstantValue : Expression
    {
        public ConstantValue(double value)
        {
            Value = value;
        }

        public double Value { get; }

        public static Expression Create(double value) => new ConstantValue(value);

        public static Expression Create(EFloat value) => new BigConstantValue(value);

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        public override bool IsZero() => Value == 0;

        internal override int Precedence => Value < 0 ? 3 : 4;

        protected override bool EqualsNode(Expression other) => other is ConstantValue c ? c.Value.Equals(Value) : other is BigConstantValue b && b.Value.CompareTo(EFloat.FromDouble(Value)) == 0;

        protected override int ComputeHashCode() => (Value == 0 ? 0.0 : Value).GetHashCode();

        internal override void WriteNode(StringBuilder text) => text.Append(Value.ToString("R", CultureInfo.InvariantCulture));
    }

    /// <summary>A high-precision constant.</summary>
    public class BigConstantValue : Expression
    {
        public BigConstantValue(EFloat value)
        {
            Value = value;
        }

        public EFloat Value { get; }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        public override bool IsZero() => Value.IsZero;

        internal override int Precedence => Value.IsNegative ? 3 : 4;

        protected override bool EqualsNode(Expression other) => other is BigConstantValue b ? b.Value.CompareTo(Value) == 0 : other is ConstantValue c && EFloat.FromDouble(c.Value).CompareTo(Value) == 0;

        protected override int ComputeHashCode() => (Value.IsZero ? 0.0 : Value.ToDouble()).GetHashCode();

        internal override void WriteNode(StringBuilder text) => text.Append(Value.IsFinite ? Value.ToShortestString(EContext.ForPrecision(System.Math.Max(1, (int)Value.Mantissa.GetUnsignedBitLengthAsInt64()))) : Value.ToString());
    }

    /// <summary>The double zero.</summary>
    public static class ConstantZero
    {
        public static readonly ConstantValue Instance = new ConstantValue(0);
    }

    /// <summary>The high-precision zero.</summary>
    public static class ConstantBigZero
    {
        public static readonly BigConstantValue Instance = new BigConstantValue(EFloat.Zero);
    }

    /// <summary>A named variable.</summary>
    public class VariableReference : Expression
    {
        public VariableReference(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        internal override int Precedence => 4;

        protected override bool EqualsNode(Expression other) => other is VariableReference v && v.Name == Name;

        protected override int ComputeHashCode() => Name.GetHashCode();

        /// <summary>The name, in double quotes when it is not a plain identifier.</summary>
        internal override void WriteNode(StringBuilder text) => text.Append(ArithmeticExpressionParser.IsPlainName(Name) ? Name : "\"" + Name.Replace("\"", "\"\"") + "\"");
    }

    /// <summary>A call of a named function.</summary>
    public class Function : Expression
    {
        public Function(string name, params Expression[] arguments)
        {
            Name = name;
            Arguments = arguments;
        }

        public string Name { get; }

        public IReadOnlyList<Expression> Arguments { get; }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        internal override int Precedence => 4;

        protected override bool EqualsNode(Expression other) => other is Function f && f.Name == Name && f.Arguments.SequenceEqual(Arguments);

        protected override int ComputeHashCode() => Arguments.Aggregate(Name.GetHashCode(), (h, a) => h * 31 + a.GetHashCode());

        internal override void WriteNode(StringBuilder text)
        {
            text.Append(Name).Append('(');
            for (int i = 0; i < Arguments.Count; i++)
            {
                text.Append(i == 0 ? string.Empty : ", ");
                Arguments[i].Write(text, 0);
            }

            text.Append(')');
        }
    }

    /// <summary>A sum of terms; <c>a - b</c> is the sum of <c>a</c> and <c>-b</c>.</summary>
    public class Add : Expression
    {
        public Add(IReadOnlyList<Expression> terms)
        {
            Terms = terms;
        }

        public Add(Expression left, Expression right) : this(new[] { left, right })
        {
        }

        public IReadOnlyList<Expression> Terms { get; }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        internal override int Precedence => 1;

        protected override bool EqualsNode(Expression other) => other is Add a && a.Terms.SequenceEqual(Terms);

        protected override int ComputeHashCode() => Terms.Aggregate(17, (h, t) => h * 31 + t.GetHashCode());

        internal override void WriteNode(StringBuilder text)
        {
            for (int i = 0; i < Terms.Count; i++)
            {
                if (i == 0)
                {
                    Terms[i].Write(text, 1);
                }
                else if (Terms[i] is Negate n)
                {
                    n.Operand.Write(text.Append(" - "), 2);
                }
                else
                {
                    Terms[i].Write(text.Append(" + "), 2);
                }
            }
        }
    }

    /// <summary>A product of factors.</summary>
    public class Multiply : Expression
    {
        public Multiply(IReadOnlyList<Expression> factors)
        {
            Factors = factors;
        }

        public Multiply(Expression left, Expression right)
            : this((left is Multiply l ? l.Factors : new[] { left }).Concat(right is Multiply r ? r.Factors : new[] { right }).ToArray())
        {
        }

        public IReadOnlyList<Expression> Factors { get; }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        internal override int Precedence => 2;

        protected override bool EqualsNode(Expression other) => other is Multiply m && m.Factors.SequenceEqual(Factors);

        protected override int ComputeHashCode() => Factors.Aggregate(19, (h, t) => h * 37 + t.GetHashCode());

        internal override void WriteNode(StringBuilder text)
        {
            for (int i = 0; i < Factors.Count; i++)
            {
                Factors[i].Write(text.Append(i == 0 ? string.Empty : " * "), i == 0 ? 2 : 3);
            }
        }
    }

    /// <summary>A quotient.</summary>
    public class Divide : Expression
    {
        public Divide(Expression dividend, Expression divisor)
        {
            Dividend = dividend;
            Divisor = divisor;
        }

        public Expression Dividend { get; }

        public Expression Divisor { get; }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        internal override int Precedence => 2;

        protected override bool EqualsNode(Expression other) => other is Divide d && d.Dividend.Equals(Dividend) && d.Divisor.Equals(Divisor);

        protected override int ComputeHashCode() => Dividend.GetHashCode() * 41 + Divisor.GetHashCode();

        internal override void WriteNode(StringBuilder text)
        {
            Dividend.Write(text, 2);
            Divisor.Write(text.Append(" / "), 3);
        }
    }

    /// <summary>A negation.</summary>
    public class Negate : Expression
    {
        public Negate(Expression operand)
        {
            Operand = operand;
        }

        public Expression Operand { get; }

        public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.Visit(this);

        internal override int Precedence => 3;

        protected override bool EqualsNode(Expression other) => other is Negate n && n.Operand.Equals(Operand);

        protected override int ComputeHashCode() => ~Operand.GetHashCode();

        internal override void WriteNode(StringBuilder text) => Operand.Write(text.Append('-'), 4);
    }
}
