/*
 * Supports building decision expressions. ReplaceParameterVisitor rewrites an expression tree so
 * that one parameter is swapped for another, which lets an expression written against its own
 * parameter be reused with a different one. ReturnValueNode is a decision source whose expression
 * returns a fixed object.
 */
using System;
using WELSATRO.Analysis.Common.Math.Exceptions;
using System.Linq.Expressions;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {
    class ReplaceParameterVisitor : ExpressionVisitor {
        private readonly ParameterExpression original;
        private readonly ParameterExpression replacement;

        public ReplaceParameterVisitor(ParameterExpression original, ParameterExpression replacement) {
            this.original = original;
            this.replacement = replacement;
        }

        protected override Expression VisitParameter(ParameterExpression node) {
            // Matches by reference, not by name, so a different parameter with the same name and
            // type is left as it is.
            return ReferenceEquals(node, this.original) ? this.replacement : base.VisitParameter(node);
        }

        /// <summary>
        /// Creates a single-use visitor and rewrites the whole tree. ExpressionVisitor rebuilds
        /// only the nodes whose children changed.
        /// </summary>
        public static T Visit<T>(ParameterExpression original, ParameterExpression replacement, T expression) where T : Expression => (T)new ReplaceParameterVisitor(original, replacement).Visit(expression);
    }

    class ReturnValueNode : IDecisionExpressionSource {
        private readonly object result;

        internal ReturnValueNode(object result) {
            this.result = result;
        }

        Expression IDecisionExpressionSource.CreateExpression(OperationContext context, ParameterExpression parameter, LabelTarget returnTarget) {
            // Emits a return to returnTarget carrying the stored object as a constant, so the
            // compiled tree hands back this same instance. The context and parameter are not used.
            return Expression.Return(returnTarget, Expression.Constant(this.result));
        }
    }
}
