// Stand-in for ZetaModelChecker (not available): a visitor that rebuilds an expression and lets
// subclasses replace its variables. Written from the analysis library's callers.
using System.Collections.Generic;
using System.Linq;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace ZetaModelChecker.TemporalLogics.Arithmetic.Transformers
{
    /// <summary>
    /// Rebuilds every node from its visited children; a node whose children are all unchanged is
    /// kept as it is. By default variables stay as they are: override
    /// <see cref="Visit(VariableReference)"/> to replace them.
    /// </summary>
    public class VariableManipulatorVisitor : IExpressionVisitor<Expression>
    {
        public virtual Expression Visit(VariableReference expression) => expression;

        public Expression Visit(ConstantValue expression) => expression;

        public Expression Visit(BigConstantValue expression) => expression;

        public Expression Visit(Function expression)
        {
            Expression[] arguments = VisitAll(expression.Arguments);
            return arguments == null ? expression : new Function(expression.Name, arguments);
        }

        public Expression Visit(Add expression)
        {
            Expression[] terms = VisitAll(expression.Terms);
            return terms == null ? expression : new Add(terms);
        }

        public Expression Visit(Multiply expression)
        {
            Expression[] factors = VisitAll(expression.Factors);
            return factors == null ? expression : new Multiply(factors);
        }

        public Expression Visit(Divide expression)
        {
            Expression dividend = StackGuard.Accept(expression.Dividend, this);
            Expression divisor = StackGuard.Accept(expression.Divisor, this);
            return dividend == expression.Dividend && divisor == expression.Divisor ? expression : new Divide(dividend, divisor);
        }

        public Expression Visit(Negate expression)
        {
            Expression operand = StackGuard.Accept(expression.Operand, this);
            return operand == expression.Operand ? expression : new Negate(operand);
        }

        /// <summary>The visited children, or null when none changed.</summary>
        private Expression[] VisitAll(IReadOnlyList<Expression> children)
        {
            Expression[] visited = children.Select(child => StackGuard.Accept(child, this)).ToArray();
            return visited.Where((child, i) => child != children[i]).Any() ? visited : null;
        }
    }
}
