// Stand-in for ZetaModelChecker (not available): the nodes of the arithmetic expression tree.
// Written from the analysis library's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PeterO.Numbers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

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

        public override string ToString() => Value.ToString("R", CultureInfo.InvariantCulture);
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

        public override string ToString() => Value.ToString();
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

        public override string ToString() => Name;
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

        public override string ToString() => Name + "(" + string.Join(", ", Arguments) + ")";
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

        public override string ToString()
        {
            var text = new System.Text.StringBuilder();
            for (int i = 0; i < Terms.Count; i++)
            {
                if (i == 0)
                {
                    text.Append(Terms[i].ToString(1));
                }
                else if (Terms[i] is Negate n)
                {
                    text.Append(" - ").Append(n.Operand.ToString(2));
                }
                else
                {
                    text.Append(" + ").Append(Terms[i].ToString(2));
                }
            }

            return text.ToString();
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

        public override string ToString() => string.Join(" * ", Factors.Select((f, i) => f.ToString(i == 0 ? 2 : 3)));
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

        public override string ToString() => Dividend.ToString(2) + " / " + Divisor.ToString(3);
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

        public override string ToString() => "-" + Operand.ToString(4);
    }
}
