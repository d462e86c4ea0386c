// Stand-in for ZetaModelChecker (not available): substitutes known variable values into
// expressions and folds what has become constant, in double or in high precision. Written from
// the analysis library's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PeterO.Numbers;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace ZetaModelChecker.TemporalLogics.Arithmetic.Transformers
{
    /// <summary>Reduction in double precision.</summary>
    public static class EvaluateConstantExpressionsVisitor
    {
        /// <summary>exp, ln, log (= ln), sqrt, abs, pow, min, max; names case-insensitive.</summary>
        public static readonly IReadOnlyDictionary<string, Func<double[], double>> DefaultFunctionEvaluators =
            new Dictionary<string, Func<double[], double>>(StringComparer.OrdinalIgnoreCase)
            {
                ["exp"] = a => Math.Exp(a[0]),
                ["ln"] = a => Math.Log(a[0]),
                ["log"] = a => Math.Log(a[0]),
                ["sqrt"] = a => Math.Sqrt(a[0]),
                ["abs"] = a => Math.Abs(a[0]),
                ["pow"] = a => Math.Pow(a[0], a[1]),
                ["min"] = a => Math.Min(a[0], a[1]),
                ["max"] = a => Math.Max(a[0], a[1]),
            };

        /// <summary>Folds the constant parts of <paramref name="expression"/>.</summary>
        public static Expression ReduceExpression(Expression expression) => ReduceExpression(null, null, expression);

        /// <summary>
        /// Replaces the variables that have a value (integers first; null dictionaries are empty) by
        /// constants, folds the constant parts, calls of the <paramref name="evaluators"/> (null: the
        /// default ones) included, and leaves the other variables symbolic.
        /// </summary>
        public static Expression ReduceExpression(IReadOnlyDictionary<string, int> integerVariableValues = null, IReadOnlyDictionary<string, double> variableValues = null, Expression expression = null, IReadOnlyDictionary<string, Func<double[], double>> evaluators = null)
        {
            return new DoubleReducer(integerVariableValues, variableValues, evaluators ?? DefaultFunctionEvaluators).Reduce(expression);
        }

        /// <summary>The value of <paramref name="expression"/>; throws while a free variable or an unknown function remains.</summary>
        public static double ReduceExpressionToDouble(IReadOnlyDictionary<string, int> integerVariableValues, IReadOnlyDictionary<string, double> variableValues, Expression expression)
        {
            return new DoubleReducer(integerVariableValues, variableValues, DefaultFunctionEvaluators).ToNumber(expression);
        }

        private sealed class DoubleReducer : Reducer<double>
        {
            private readonly IReadOnlyDictionary<string, int> integers;
            private readonly IReadOnlyDictionary<string, double> doubles;
            private readonly IReadOnlyDictionary<string, Func<double[], double>> evaluators;

            public DoubleReducer(IReadOnlyDictionary<string, int> integers, IReadOnlyDictionary<string, double> doubles, IReadOnlyDictionary<string, Func<double[], double>> evaluators)
            {
                this.integers = integers;
                this.doubles = doubles;
                this.evaluators = evaluators;
            }

            protected override bool TryGetNumber(Expression expression, out double value)
            {
                value = expression is ConstantValue c ? c.Value : expression is BigConstantValue b ? b.Value.ToDouble() : double.NaN;
                return expression is ConstantValue || expression is BigConstantValue;
            }

            protected override bool TryGetVariable(string name, out double value)
            {
                int integer = 0;
                bool found = integers != null && integers.TryGetValue(name, out integer);
                value = integer;
                return found || doubles != null && doubles.TryGetValue(name, out value);
            }

            protected override bool TryEvaluate(string name, double[] arguments, out double value)
            {
                value = evaluators.TryGetValue(name, out Func<double[], double> evaluator) ? evaluator(arguments) : 0;
                return evaluator != null;
            }

            protected override Expression Constant(double value) => value == 0 ? ConstantZero.Instance : new ConstantValue(value);

            protected override double FromInt(int value) => value;

            protected override bool Is(double value, int number) => value == number;

            protected override double Apply(char operation, double left, double right)
            {
                return operation == '+' ? left + right : operation == '*' ? left * right : operation == '/' ? left / right : -right;
            }
        }
    }

    /// <summary>Reduction in high precision: every constant, double ones included, becomes an <see cref="EFloat"/> rounded to the context.</summary>
    public static class EvaluateHighPrecisionConstantExpressionsVisitor
    {
        private static readonly Dictionary<string, Func<EFloat[], EContext, EFloat>> Evaluators =
            new Dictionary<string, Func<EFloat[], EContext, EFloat>>(StringComparer.OrdinalIgnoreCase)
            {
                ["exp"] = (a, c) => a[0].Exp(c),
                ["ln"] = (a, c) => a[0].Log(c),
                ["log"] = (a, c) => a[0].Log(c),
                ["sqrt"] = (a, c) => a[0].Sqrt(c),
                ["abs"] = (a, c) => a[0].Abs(c),
                ["pow"] = (a, c) => a[0].Pow(a[1], c),
                ["min"] = (a, c) => EFloat.Min(a[0], a[1], c),
                ["max"] = (a, c) => EFloat.Max(a[0], a[1], c),
            };

        public static Expression ReduceHighPrecisionExpression(Expression expression, EContext context) => ReduceHighPrecisionExpression(null, null, expression, context);

        /// <summary>As <see cref="EvaluateConstantExpressionsVisitor.ReduceExpression(IReadOnlyDictionary{string, int}, IReadOnlyDictionary{string, double}, Expression, IReadOnlyDictionary{string, Func{double[], double}})"/>, with the default functions.</summary>
        public static Expression ReduceHighPrecisionExpression(IReadOnlyDictionary<string, EInteger> integerVariableValues = null, IReadOnlyDictionary<string, EFloat> variableValues = null, Expression expression = null, EContext context = null)
        {
            return new HighPrecisionReducer(integerVariableValues, variableValues, context).Reduce(expression);
        }

        /// <summary>The value of <paramref name="expression"/>; throws while a free variable or an unknown function remains.</summary>
        public static EFloat ReduceExpressionToHighPrecision(IReadOnlyDictionary<string, EInteger> integerVariableValues, IReadOnlyDictionary<string, EFloat> variableValues, Expression expression, EContext context)
        {
            return new HighPrecisionReducer(integerVariableValues, variableValues, context).ToNumber(expression);
        }

        private sealed class HighPrecisionReducer : Reducer<EFloat>
        {
            private readonly IReadOnlyDictionary<string, EInteger> integers;
            private readonly IReadOnlyDictionary<string, EFloat> values;
            private readonly EContext context;

            public HighPrecisionReducer(IReadOnlyDictionary<string, EInteger> integers, IReadOnlyDictionary<string, EFloat> values, EContext context)
            {
                this.integers = integers;
                this.values = values;
                this.context = context;
            }

            /// <summary>A double is read as the shortest decimal that gives it back, so 0.1 is one tenth to the context.</summary>
            protected override bool TryGetNumber(Expression expression, out EFloat value)
            {
                value = expression is BigConstantValue b ? b.Value.RoundToPrecision(context)
                    : expression is ConstantValue c ? (double.IsFinite(c.Value) ? EFloat.FromString(c.Value.ToString("R", CultureInfo.InvariantCulture), context) : EFloat.FromDouble(c.Value))
                    : null;
                return value != null;
            }

            protected override bool TryGetVariable(string name, out EFloat value)
            {
                value = integers != null && integers.TryGetValue(name, out EInteger integer) ? EFloat.FromEInteger(integer).RoundToPrecision(context)
                    : values != null && values.TryGetValue(name, out EFloat number) ? number.RoundToPrecision(context)
                    : null;
                return value != null;
            }

            protected override bool TryEvaluate(string name, EFloat[] arguments, out EFloat value)
            {
                value = Evaluators.TryGetValue(name, out Func<EFloat[], EContext, EFloat> evaluator) ? evaluator(arguments, context) : null;
                return value != null;
            }

            protected override Expression Constant(EFloat value) => value.IsZero ? ConstantBigZero.Instance : new BigConstantValue(value);

            protected override EFloat FromInt(int value) => EFloat.FromInt32(value);

            protected override bool Is(EFloat value, int number) => value.CompareTo(EFloat.FromInt32(number)) == 0;

            protected override EFloat Apply(char operation, EFloat left, EFloat right)
            {
                return operation == '+' ? left.Add(right, context) : operation == '*' ? left.Multiply(right, context) : operation == '/' ? left.Divide(right, context) : right.Negate();
            }
        }
    }

    /// <summary>
    /// Substitutes values and folds constants over a number type: sums and products are flattened
    /// and their numbers collected (x + 0 = x, x * 1 = x, x * 0 = 0), quotients and negations of
    /// numbers computed, known functions of numbers evaluated. Shared subtrees are reduced once.
    /// </summary>
    internal abstract class Reducer<T> : IExpressionVisitor<Expression>
    {
        private readonly Dictionary<Expression, Expression> done = new Dictionary<Expression, Expression>(ReferenceEqualityComparer.Instance);

        protected abstract bool TryGetNumber(Expression expression, out T value);

        protected abstract bool TryGetVariable(string name, out T value);

        protected abstract bool TryEvaluate(string name, T[] arguments, out T value);

        protected abstract Expression Constant(T value);

        protected abstract T FromInt(int value);

        protected abstract bool Is(T value, int number);

        /// <summary>'+', '*', '/' of both numbers, or '-' for the negation of <paramref name="right"/>.</summary>
        protected abstract T Apply(char operation, T left, T right);

        public Expression Reduce(Expression expression)
        {
            if (!done.TryGetValue(expression ?? throw new ArgumentNullException(nameof(expression)), out Expression reduced))
            {
                reduced = StackGuard.Accept(expression, this);
                done[expression] = reduced;
            }

            return reduced;
        }

        public T ToNumber(Expression expression)
        {
            Expression reduced = Reduce(expression);
            return TryGetNumber(reduced, out T value) ? value : throw new InvalidOperationException("Free variables or unknown functions remain in " + reduced);
        }

        public Expression Visit(ConstantValue expression) => TryGetNumber(expression, out T value) ? Constant(value) : expression;

        public Expression Visit(BigConstantValue expression) => TryGetNumber(expression, out T value) ? Constant(value) : expression;

        public Expression Visit(VariableReference expression) => TryGetVariable(expression.Name, out T value) ? Constant(value) : expression;

        public Expression Visit(Function expression)
        {
            Expression[] arguments = expression.Arguments.Select(Reduce).ToArray();
            var values = new T[arguments.Length];
            bool numbers = arguments.Select((a, i) => TryGetNumber(a, out values[i])).All(n => n);
            return numbers && TryEvaluate(expression.Name, values, out T result) ? Constant(result) : new Function(expression.Name, arguments);
        }

        public Expression Visit(Add expression)
        {
            var terms = new List<Expression>();
            T sum = FromInt(0);
            foreach (Expression reduced in expression.Terms.Select(Reduce))
            {
                foreach (Expression term in reduced is Add add ? add.Terms : new[] { reduced })
                {
                    if (TryGetNumber(term, out T value))
                    {
                        sum = Apply('+', sum, value);
                    }
                    else
                    {
                        terms.Add(term);
                    }
                }
            }

            if (terms.Count == 0 || !Is(sum, 0))
            {
                terms.Add(Constant(sum));
            }

            return terms.Count == 1 ? terms[0] : new Add(terms);
        }

        public Expression Visit(Multiply expression)
        {
            var factors = new List<Expression>();
            T product = FromInt(1);
            foreach (Expression reduced in expression.Factors.Select(Reduce))
            {
                product = reduced is Negate ? Apply('-', product, product) : product;
                Expression positive = reduced is Negate negate ? negate.Operand : reduced;
                foreach (Expression factor in positive is Multiply multiply ? multiply.Factors : new[] { positive })
                {
                    if (TryGetNumber(factor, out T value))
                    {
                        product = Apply('*', product, value);
                    }
                    else
                    {
                        factors.Add(factor);
                    }
                }
            }

            if (factors.Count == 0 || Is(product, 0))
            {
                return Constant(product);
            }

            Expression symbolic = factors.Count == 1 ? factors[0] : new Multiply(factors);
            return Is(product, 1) ? symbolic : Is(product, -1) ? new Negate(symbolic) : new Multiply(factors.Prepend(Constant(product)).ToArray());
        }

        public Expression Visit(Divide expression)
        {
            Expression dividend = Reduce(expression.Dividend);
            Expression divisor = Reduce(expression.Divisor);
            bool numberAbove = TryGetNumber(dividend, out T above);
            bool numberBelow = TryGetNumber(divisor, out T below);
            return numberAbove && numberBelow ? Constant(Apply('/', above, below))
                : numberBelow && Is(below, 1) || numberAbove && Is(above, 0) ? dividend
                : new Divide(dividend, divisor);
        }

        public Expression Visit(Negate expression)
        {
            Expression operand = Reduce(expression.Operand);
            return TryGetNumber(operand, out T value) ? Constant(Apply('-', value, value))
                : operand is Negate negate ? negate.Operand
                : new Negate(operand);
        }
    }
}
