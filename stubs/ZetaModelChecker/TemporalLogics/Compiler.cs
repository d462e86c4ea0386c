// Stand-in for ZetaModelChecker (not available): compiles an expression into a delegate over
// integer and double variable slots. Written from the analysis library's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace ZetaModelChecker.TemporalLogics.Arithmetic.Transformers.Compiler
{
    /// <summary>Chooses which variables are read from the integer and which from the double array, and in which slot.</summary>
    public interface IVariableAllocator
    {
        void AllocateVariables(HashSet<string> variables, out string[] allocatedIntegerVariables, out string[] allocatedDoubleVariables);
    }

    public static class DotNetExpressionCompiler
    {
        /// <summary>
        /// Compiles <paramref name="expression"/> into nested closures (as deep as the expression). The allocator gets the names
        /// of its variables; the one at index k of <c>allocatedIntegerVariables</c>
        /// (<c>allocatedDoubleVariables</c>) is read from index k of the <c>int[]</c> (<c>double[]</c>)
        /// argument, and an array none of whose slots is used may be null. Throws when a variable is
        /// not allocated or a function is not among
        /// <see cref="EvaluateConstantExpressionsVisitor.DefaultFunctionEvaluators"/>.
        /// </summary>
        public static Func<int[], double[], double> CompileToLambda(Expression expression, IVariableAllocator allocator)
        {
            var names = new HashSet<string>();
            var pending = new Stack<Expression>(new[] { expression });
            var seen = new HashSet<Expression>(ReferenceEqualityComparer.Instance);
            while (pending.Count > 0)
            {
                Expression node = pending.Pop();
                if (!seen.Add(node))
                {
                    continue;
                }

                names.UnionWith(node is VariableReference variable ? new[] { variable.Name } : Enumerable.Empty<string>());
                foreach (Expression child in node is Add a ? a.Terms : node is Multiply m ? m.Factors : node is Function f ? f.Arguments
                    : node is Divide d ? new[] { d.Dividend, d.Divisor } : node is Negate n ? new[] { n.Operand } : Enumerable.Empty<Expression>())
                {
                    pending.Push(child);
                }
            }

            allocator.AllocateVariables(new HashSet<string>(names), out string[] integers, out string[] doubles);
            var slots = new Dictionary<string, Func<int[], double[], double>>();
            for (int k = 0; k < (doubles?.Length ?? 0); k++)
            {
                int slot = k;
                slots[doubles[k]] = (i, d) => d[slot];
            }

            for (int k = 0; k < (integers?.Length ?? 0); k++)
            {
                int slot = k;
                slots[integers[k]] = (i, d) => i[slot];
            }

            string[] missing = names.Where(name => !slots.ContainsKey(name)).ToArray();
            if (missing.Length > 0)
            {
                throw new InvalidOperationException("Variables not allocated: " + string.Join(", ", missing) + " in " + expression);
            }

            return StackGuard.Accept(expression, new Emitter(slots));
        }

        private sealed class Emitter : IExpressionVisitor<Func<int[], double[], double>>
        {
            private readonly Dictionary<string, Func<int[], double[], double>> slots;

            public Emitter(Dictionary<string, Func<int[], double[], double>> slots)
            {
                this.slots = slots;
            }

            public Func<int[], double[], double> Visit(ConstantValue expression) => Constant(expression.Value);

            public Func<int[], double[], double> Visit(BigConstantValue expression) => Constant(expression.Value.ToDouble());

            public Func<int[], double[], double> Visit(VariableReference expression) => slots[expression.Name];

            public Func<int[], double[], double> Visit(Function expression)
            {
                if (!EvaluateConstantExpressionsVisitor.DefaultFunctionEvaluators.TryGetValue(expression.Name, out Func<double[], double> function))
                {
                    throw new NotSupportedException("Function " + expression.Name + " cannot be compiled");
                }

                var arguments = Compile(expression.Arguments);
                return (i, d) => function(Array.ConvertAll(arguments, argument => argument(i, d)));
            }

            public Func<int[], double[], double> Visit(Add expression)
            {
                var terms = Compile(expression.Terms);
                return (i, d) =>
                {
                    double sum = terms[0](i, d);
                    for (int k = 1; k < terms.Length; k++)
                    {
                        sum += terms[k](i, d);
                    }

                    return sum;
                };
            }

            public Func<int[], double[], double> Visit(Multiply expression)
            {
                var factors = Compile(expression.Factors);
                return (i, d) =>
                {
                    double product = factors[0](i, d);
                    for (int k = 1; k < factors.Length; k++)
                    {
                        product *= factors[k](i, d);
                    }

                    return product;
                };
            }

            public Func<int[], double[], double> Visit(Divide expression)
            {
                var dividend = StackGuard.Accept(expression.Dividend, this);
                var divisor = StackGuard.Accept(expression.Divisor, this);
                return (i, d) => dividend(i, d) / divisor(i, d);
            }

            public Func<int[], double[], double> Visit(Negate expression)
            {
                var operand = StackGuard.Accept(expression.Operand, this);
                return (i, d) => -operand(i, d);
            }

            private static Func<int[], double[], double> Constant(double value) => (i, d) => value;

            private Func<int[], double[], double>[] Compile(IReadOnlyList<Expression> operands) => operands.Select(operand => StackGuard.Accept(operand, this)).ToArray();
        }
    }
}
