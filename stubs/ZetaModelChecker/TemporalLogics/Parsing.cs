// Stand-in for ZetaModelChecker (not available): turns the syntax tree of an arithmetic text into
// an Expression, resolving names through variable builders and calls through function builders.
// Written from the analysis library's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PeterO.Numbers;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Grammars;
using Kind = ZetaModelChecker.TemporalLogics.Grammars.ArithmeticExpressionParser.Kind;

namespace ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions
{
    /// <summary>Builds the expression for calls of the functions it knows.</summary>
    public interface IFunctionBuilder
    {
        bool CanBuildFunction(string name, int numberOfParameters);

        /// <summary>Builds the call; each argument is a syntax tree, to be built with <c>Accept(parser)</c> or another parser.</summary>
        Expression BuildFunction(ArithmeticExpressionParser.FunctionContext functionContext, ArithmeticParser parser);
    }

    /// <summary>A function builder with a name to show to users.</summary>
    public interface IFunctionExtension
    {
        string ExtensionName { get; }
    }
}

namespace ZetaModelChecker.TemporalLogics.Arithmetic.Transformers
{
    /// <summary>Accepts the names of one kind of variable.</summary>
    public interface IVariableBuilder
    {
        bool TryBuildVariable(string name, out Expression variable);
    }

    /// <summary>Accepts the given names (case-sensitive) as variables.</summary>
    public class SimpleVariableBuilder : IVariableBuilder
    {
        private readonly HashSet<string> names;

        /// <param name="category">What the names stand for ("Places", "Sensitivity", ...); descriptive only.</param>
        public SimpleVariableBuilder(string category, IEnumerable<string> names)
        {
            this.names = new HashSet<string>(names);
        }

        public bool TryBuildVariable(string name, out Expression variable)
        {
            variable = names.Contains(name) ? new VariableReference(name) : null;
            return variable != null;
        }
    }

    /// <summary>
    /// Parses arithmetic texts (see <see cref="ArithmeticExpressionParser"/> for the syntax). A name
    /// becomes a variable when a variable builder accepts it, or, with undeclared names allowed, in
    /// any case; a call is built by the first function builder that accepts its name and number of
    /// arguments, or, with undeclared names allowed, kept as a <see cref="Function"/> node.
    /// </summary>
    public class ArithmeticParser
    {
        /// <summary>exp, ln, log (= ln), sqrt, abs (one argument), pow, min, max (two arguments); names case-insensitive.</summary>
        public static readonly IFunctionBuilder[] DefaultFunctionBuilders =
        {
            new DefaultFunctionBuilder("exp", 1),
            new DefaultFunctionBuilder("ln", 1),
            new DefaultFunctionBuilder("log", 1),
            new DefaultFunctionBuilder("sqrt", 1),
            new DefaultFunctionBuilder("abs", 1),
            new DefaultFunctionBuilder("pow", 2),
            new DefaultFunctionBuilder("min", 2),
            new DefaultFunctionBuilder("max", 2),
        };

        private readonly IFunctionBuilder[] functionBuilders;
        private readonly IVariableBuilder[] variableBuilders;
        private readonly bool allowUndeclared;

        /// <param name="functionBuilders">Asked in order; null means <see cref="DefaultFunctionBuilders"/>.</param>
        /// <param name="variableBuilders">Asked in order; null means none.</param>
        /// <param name="allowUndeclared">Whether unknown names become free variables and unknown calls function nodes.</param>
        public ArithmeticParser(IFunctionBuilder[] functionBuilders, IVariableBuilder[] variableBuilders, bool allowUndeclared)
        {
            this.functionBuilders = functionBuilders ?? DefaultFunctionBuilders;
            this.variableBuilders = variableBuilders ?? new IVariableBuilder[0];
            this.allowUndeclared = allowUndeclared;
        }

        /// <summary>Context for number literals; null reads them as doubles.</summary>
        internal EContext LiteralContext { get; set; }

        public static Expression Parse(string text, IFunctionBuilder[] functionBuilders = null, IVariableBuilder[] variableBuilders = null, bool allowUndeclared = true)
        {
            return ArithmeticExpressionParser.Parse(text).Accept(new ArithmeticParser(functionBuilders, variableBuilders, allowUndeclared));
        }

        internal Expression Visit(ArithmeticExpressionParser.ExprContext context)
        {
            List<ArithmeticExpressionParser.ExprContext> operands = context.Operands;
            switch (context.NodeKind)
            {
                case Kind.Number:
                    return LiteralContext == null
                        ? ConstantValue.Create(double.Parse(context.Text, NumberStyles.Float, CultureInfo.InvariantCulture))
                        : ConstantValue.Create(EFloat.FromString(context.Text, LiteralContext));
                case Kind.Name:
                    return Variable(context.Text);
                case Kind.Function:
                    return Call((ArithmeticExpressionParser.FunctionContext)context);
                case Kind.Negate:
                    Expression operand = operands[0].Accept(this);
                    return operand is ConstantValue c ? ConstantValue.Create(-c.Value)
                        : operand is BigConstantValue b ? ConstantValue.Create(b.Value.Negate())
                        : new Negate(operand);
                case Kind.Sum:
                    var terms = new Expression[operands.Count];
                    for (int i = 0; i < terms.Length; i++)
                    {
                        Expression term = operands[i].Accept(this);
                        terms[i] = i > 0 && context.Operators[i - 1] == '-' ? new Negate(term) : term;
                    }

                    return new Add(terms);
                default:
                    Expression product = operands[0].Accept(this);
                    for (int i = 1; i < operands.Count; i++)
                    {
                        Expression factor = operands[i].Accept(this);
                        product = context.Operators[i - 1] == '*' ? new Multiply(product, factor) : new Divide(product, factor);
                    }

                    return product;
            }
        }

        private Expression Variable(string name)
        {
            foreach (IVariableBuilder builder in variableBuilders)
            {
                if (builder.TryBuildVariable(name, out Expression variable))
                {
                    return variable;
                }
            }

            return allowUndeclared ? new VariableReference(name) : throw new InvalidOperationException("Unknown variable: " + name);
        }

        private Expression Call(ArithmeticExpressionParser.FunctionContext context)
        {
            string name = context.ID().GetText();
            int count = context._Expressions.Count;
            foreach (IFunctionBuilder builder in functionBuilders)
            {
                if (builder.CanBuildFunction(name, count))
                {
                    return builder.BuildFunction(context, this);
                }
            }

            if (!allowUndeclared)
            {
                throw new InvalidOperationException("Unknown function: " + name + " with " + count + " argument(s)");
            }

            return new Function(name, context._Expressions.Select(argument => argument.Accept(this)).ToArray());
        }

        /// <summary>Builds <c>Function(name, arguments)</c> for one default function.</summary>
        private sealed class DefaultFunctionBuilder : IFunctionBuilder
        {
            private readonly string name;
            private readonly int arity;

            public DefaultFunctionBuilder(string name, int arity)
            {
                this.name = name;
                this.arity = arity;
            }

            public bool CanBuildFunction(string name, int numberOfParameters)
            {
                return numberOfParameters == arity && string.Equals(name, this.name, StringComparison.OrdinalIgnoreCase);
            }

            public Expression BuildFunction(ArithmeticExpressionParser.FunctionContext functionContext, ArithmeticParser parser)
            {
                return new Function(name, functionContext._Expressions.Select(argument => argument.Accept(parser)).ToArray());
            }
        }
    }

    /// <summary>Parses like <see cref="ArithmeticParser.Parse"/>, but reads number literals as high-precision constants.</summary>
    public static class HighPrecisionArithmeticParser
    {
        /// <summary>Literals are rounded to 2000 bits, the precision of <see cref="Constants"/>.</summary>
        private static readonly EContext LiteralContext = EContext.ForPrecisionAndRounding(2000, ERounding.HalfEven);

        public static Expression HighPrecisionParse(string text, IFunctionBuilder[] functionBuilders = null, IVariableBuilder[] variableBuilders = null, bool allowUndeclared = true)
        {
            var parser = new ArithmeticParser(functionBuilders, variableBuilders, allowUndeclared) { LiteralContext = LiteralContext };
            return ArithmeticExpressionParser.Parse(text).Accept(parser);
        }
    }
}
