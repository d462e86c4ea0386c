namespace WELSATRO.Analysis.Common.Math.Operations
{
	using System;
	using System.Linq.Expressions;
	using WELSATRO.Analysis.Common.Math.Operations.Marker;

	/// <summary>
	/// Collection of decisions used to select operations based on the expressions defined in the table.
	/// </summary>
	public static class Decisions
	{
		/// <summary>
		/// Defines a conditional node.
		/// </summary>
		/// <returns>The <see cref="DecisionNode"/> root node.</returns>
		public static DecisionNode Conditional()
		{
			return new DecisionNode();
		}

		/// <summary>
		/// Creates a <see cref="ReturnValueNode"/>.
		/// </summary>
		/// <param name="result">The result value.</param>
		/// <returns>A <see cref="IDecisionExpressionSource"/> that returns the specified value.</returns>
		public static IDecisionExpressionSource Return(object result)
		{
			return new ReturnValueNode(result);
		}

		/// <summary>
		/// Creates a <see cref="FactoryNode"/>.
		/// </summary>
		/// <param name="type">The type of a new instance.</param>
		/// <returns>A <see cref="IDecisionExpressionSource"/> that creates the specified type.</returns>
		public static IDecisionExpressionSource Factory(Type type)
		{
			return new FactoryNode(type);
		}

		/// <summary>
		/// Creates a <see cref="FactoryNode"/>.
		/// </summary>
		/// <typeparam name="T">The type of a new instance.</typeparam>
		/// <returns>A <see cref="IDecisionExpressionSource"/> that creates the specified type.</returns>
		public static IDecisionExpressionSource Factory<T>()
		{
			return Factory(typeof(T));
		}

		/// <summary>
		/// Creates a decision lambda expression.
		/// </summary>
		/// <param name="context">An <see cref="OperationContext" /> that contains the type information.</param>
		/// <param name="source">The <see cref="IDecisionExpressionSource" />.</param>
		/// <returns>The expression instance.</returns>
		internal static Expression<DecisionTree> CreateLambdaExpression(OperationContext context, IDecisionExpressionSource source)
		{
			// The invocation is passed by reference, matching the DecisionTree delegate signature.
			ParameterExpression operationParameter = Expression.Parameter(typeof(OperationInvocation).MakeByRefType(), "operationInvocation");
			LabelTarget returnTarget = Expression.Label(typeof(object));

			// The block ends with the return label, whose default is null; a branch that finishes
			// without jumping to the label makes the delegate return null.
			Expression<DecisionTree> lambdaExpression = Expression.Lambda<DecisionTree>(
				Expression.Block(
					source.CreateExpression(context, operationParameter, returnTarget),
					Expression.Label(returnTarget, Expression.Constant(null))),
				operationParameter);

			return lambdaExpression;
		}

		/// <summary>
		/// Creates a compiled decision lambda expression.
		/// </summary>
		/// <param name="context">An <see cref="OperationContext" /> that contains the type information.</param>
		/// <param name="source">The <see cref="IDecisionExpressionSource" />.</param>
		/// <returns>The expression instance.</returns>
		internal static DecisionTree Compile(OperationContext context, IDecisionExpressionSource source)
		{
			// Compiling is costly, so the returned delegate is meant to be built once per table
			// and reused.
			DecisionTree flow = CreateLambdaExpression(context, source).Compile();

			return flow;
		}
	}
}
