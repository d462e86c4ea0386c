// Stand-in for ZetaModelChecker (not available): symbolic derivatives of arithmetic expressions.
// Written from the analysis library's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using PeterO.Numbers;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace ZetaModelChecker.TemporalLogics.Arithmetic.Transformers
{
    /// <summary>Derivatives with double constants.</summary>
    public static class DerivateExpressionVisitor
    {
        private static readonly Func<IReadOnlyList<Expression>, Expression> Sign = a => (a[0] - a[1]) / new Function("abs", a[0] - a[1]);

        /// <summary>
        /// For each function name (case-insensitive), the partial derivative by the argument of the
        /// given index, built from the arguments and a constant provider. min and max are not
        /// differentiable where both arguments are equal (the result is NaN there).
        /// </summary>
        public static readonly IReadOnlyDictionary<string, Func<IReadOnlyList<Expression>, int, IConstantProvider, Expression>> DefaultFunctionDerivators =
            new Dictionary<string, Func<IReadOnlyList<Expression>, int, IConstantProvider, Expression>>(StringComparer.OrdinalIgnoreCase)
            {
                ["exp"] = (a, i, c) => new Function("exp", a[0]),
                ["ln"] = (a, i, c) => c.One() / a[0],
                ["log"] = (a, i, c) => c.One() / a[0],
                ["sqrt"] = (a, i, c) => c.One() / (c.Value(2) * new Function("sqrt", a[0])),
                ["abs"] = (a, i, c) => a[0] / new Function("abs", a[0]),
                ["pow"] = (a, i, c) => i == 0 ? a[1] * new Function("pow", a[0], a[1] - c.One()) : new Function("pow", a[0], a[1]) * new Function("ln", a[0]),
                ["min"] = (a, i, c) => c.Value(0.5) * (i == 0 ? c.One() - Sign(a) : c.One() + Sign(a)),
                ["max"] = (a, i, c) => c.Value(0.5) * (i == 0 ? c.One() + Sign(a) : c.One() - Sign(a)),
            };

        public static Expression Derivate(Expression expression, string variable, IReadOnlyDictionary<string, Func<IReadOnlyList<Expression>, int, IConstantProvider, Expression>> derivators = null)
        {
            return new Derivator(variable, derivators ?? DefaultFunctionDerivators, ConstantProvider.Double).Derivate(expression);
        }

        /// <summary>
        /// Applies the sum, product, quotient and chain rules. Internally a null result stands for
        /// a derivative that is zero because the subtree does not depend on the variable; such
        /// terms are left out. Shared subtrees are derived once.
        /// </summary>
        internal sealed class Derivator : IExpressionVisitor<Expression>
        {
            private readonly string variable;
            private readonly IReadOnlyDictionary<string, Func<IReadOnlyList<Expression>, int, IConstantProvider, Expression>> derivators;
            private readonly IConstantProvider constants;
            private readonly Dictionary<Expression, Expression> done = new Dictionary<Expression, Expression>(ReferenceEqualityComparer.Instance);

            public Derivator(string variable, IReadOnlyDictionary<string, Func<IReadOnlyList<Expression>, int, IConstantProvider, Expression>> derivators, IConstantProvider constants)
            {
                this.variable = variable;
                this.derivators = derivators;
                this.constants = constants;
            }

            public Expression Derivate(Expression expression) => D(expression) ?? constants.Zero();

            private Expression D(Expression expression)
            {
                if (!done.TryGetValue(expression, out Expression derivative))
                {
                    derivative = StackGuard.Accept(expression, this);
                    done[expression] = derivative;
                }

                return derivative;
            }

            /// <summary>factor * rest, leaving out a factor that is the constant one.</summary>
            private static Expression Times(Expression factor, Expression rest)
            {
                bool one = factor is ConstantValue c && c.Value == 1 || factor is BigConstantValue b && b.Value.CompareTo(EFloat.One) == 0;
                return one ? rest : new Multiply(factor, rest);
            }

            private static Expression Sum(List<Expression> terms) => terms.Count == 0 ? null : terms.Count == 1 ? terms[0] : new Add(terms);

            public Expression Visit(ConstantValue expression) => null;

            public Expression Visit(BigConstantValue expression) => null;

            public Expression Visit(VariableReference expression) => expression.Name == variable ? constants.One() : null;

            public Expression Visit(Function expression)
            {
                var terms = new List<Expression>();
                for (int i = 0; i < expression.Arguments.Count; i++)
                {
                    Expression inner = D(expression.Arguments[i]);
                    if (inner != null)
                    {
                        if (!derivators.TryGetValue(expression.Name, out var partial))
                        {
                            throw new NotSupportedException("No derivative known for function " + expression.Name);
                        }

                        terms.Add(Times(inner, partial(expression.Arguments, i, constants)));
                    }
                }

                return Sum(terms);
            }

            public Expression Visit(Add expression) => Sum(expression.Terms.Select(D).Where(t => t != null).ToList());

            public Expression Visit(Multiply expression)
            {
                var terms = new List<Expression>();
                IReadOnlyList<Expression> factors = expression.Factors;
                for (int i = 0; i < factors.Count; i++)
                {
                    Expression inner = D(factors[i]);
                    if (inner != null)
                    {
                        Expression[] others = factors.Where((f, j) => j != i).ToArray();
                        Expression rest = others.Length == 1 ? others[0] : new Multiply(others);
                        terms.Add(Times(inner, rest));
                    }
                }

                return Sum(terms);
            }

            public Expression Visit(Divide expression)
            {
                Expression u = expression.Dividend;
                Expression v = expression.Divisor;
                Expression du = D(u);
                Expression dv = D(v);
                if (dv == null)
                {
                    return du == null ? null : new Divide(du, v);
                }

                Expression numerator = du == null ? -Times(dv, u) : Times(du, v) - Times(dv, u);
                return new Divide(numerator, v * v);
            }

            public Expression Visit(Negate expression)
            {
                Expression inner = D(expression.Operand);
                return inner == null ? null : new Negate(inner);
            }
        }
    }

    /// <summary>Derivatives with high-precision constants.</summary>
    public static class DerivateHighPrecisionExpressionVisitor
    {
        public static Expression HighPrecisionDerivate(Expression expression, string variable, IReadOnlyDictionary<string, Func<IReadOnlyList<Expression>, int, IConstantProvider, Expression>> derivators = null)
        {
            return new DerivateExpressionVisitor.Derivator(variable, derivators ?? DerivateExpressionVisitor.DefaultFunctionDerivators, ConstantProvider.HighPrecision).Derivate(expression);
        }
    }
}
