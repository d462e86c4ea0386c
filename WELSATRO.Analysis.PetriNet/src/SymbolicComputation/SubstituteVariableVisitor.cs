/*
 * Rewrites an expression tree by replacing each variable reference whose name is in the dictionary
 * with the mapped expression, and leaves other references as they are. Substitute runs a fresh
 * visitor over the tree through Accept.
 */
using System.Collections.Generic;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace WELSATRO.Analysis.PetriNet.SymbolicComputation
{
    public class SubstituteVariableVisitor : VariableManipulatorVisitor
    {
        private readonly Dictionary<string, Expression> substitutes;
        public SubstituteVariableVisitor(Dictionary<string, Expression> substitutes)
        {
            this.substitutes = substitutes;
        }

        public override Expression Visit(VariableReference expression)
        {

            // The mapped expression is returned as it is, without being visited.
            return !substitutes.ContainsKey(expression.Name) ? expression : substitutes[expression.Name];
        }

        public static Expression Substitute(Expression expression, Dictionary<string, Expression> substitute)
        {
            return expression.Accept(new SubstituteVariableVisitor(substitute));
        }
    }
}
