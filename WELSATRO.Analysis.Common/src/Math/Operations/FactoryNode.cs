using System;
using System.Linq.Expressions;
using System.Reflection;

namespace WELSATRO.Analysis.Common.Math.Operations {

	// this describes the factory import rule,
	// which creates OperationInvocation instances
	// for specific dimensions
	internal class FactoryNode : IDecisionExpressionSource {
		// type must have a public constructor taking
		// an OperationContext as well as an OperationInvocation
		private readonly ConstructorInfo constructor;

		internal FactoryNode(Type type) {
			// The second parameter is a by-ref OperationInvocation, so the lookup needs
			// MakeByRefType; a by-value constructor would not match.
			constructor = type.GetConstructor(new[] {typeof(OperationContext), typeof(OperationInvocation).MakeByRefType()});
			if (constructor == null)
				throw new ArgumentException("Type must have a constructor taking OperationContext and ref OperationInvocation parameters", nameof(type));
		}

		/// <summary>
		/// Builds "return new Type(context, parameter)". The context is embedded as a constant, so
		/// the compiled expression stays tied to this context instance.
		/// </summary>
		public Expression CreateExpression(OperationContext context, ParameterExpression parameter, LabelTarget returnTarget) {
			// "new {type}"
			var expression = Expression.New(constructor, Expression.Constant(context), parameter);

			// "return {expression}"
			return Expression.Return(returnTarget, expression);
		}
	}
}
