/*
 * Builds an expression tree for a context from a parameter and a return label.
 */
using System.Linq.Expressions;

namespace WELSATRO.Analysis.Common.Math.Operations {

    public interface IDecisionExpressionSource {

        Expression CreateExpression(OperationContext context, 
            ParameterExpression parameter, LabelTarget returnTarget); 
    }

}
