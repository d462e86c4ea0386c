namespace WELSATRO.Analysis.Common.Math.Operations
{
	using System;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Reflection;
	using WELSATRO.Analysis.Common.Math.Exceptions;

	/// <summary>
	/// Defines a condition evaluation node.
	/// </summary>
	public class DecisionNode : IDecisionExpressionSource
	{
		/// <summary>
		/// The result source used if no condition has been matched.
		/// </summary>
		private IDecisionExpressionSource defaultResult;

		/// <summary>
		/// The decision table that contains condition-result pairs.
		/// </summary>
		private readonly System.Collections.Generic.IList<DecisionEntry> decisionTable = new System.Collections.Generic.List<DecisionEntry>();

		/// <summary>
		/// Initializes a new instance of the <see cref="DecisionNode"/> class.
		/// </summary>
		internal DecisionNode()
		{
		}

		/// <summary>
		/// Defines a condition and the corresponding result.
		/// </summary>
		/// <param name="condition">A boolean expression to use for evaluation.</param>
		/// <param name="result">A result source to use if condition is evaluated to true.</param>
		/// <returns>The same <see cref="DecisionNode"/> object.</returns>
		public DecisionNode If(Expression<Func<OperationInvocation, bool>> condition, IDecisionExpressionSource result)
		{
			// Entries are kept in insertion order; earlier conditions are tested first, so a
			// broader condition added before a narrower one hides it. Duplicate conditions are
			// allowed and only the first can match.
			this.decisionTable.Add(new DecisionEntry { Condition = condition, Result = result });

			return this;
		}

		/// <summary>
		/// Defines a condition and the corresponding result.
		/// </summary>
		/// <param name="condition">A boolean expression to use for evaluation.</param>
		/// <param name="result">A value to use if condition is evaluated to true.</param>
		/// <returns>The same <see cref="DecisionNode"/> object.</returns>
		public DecisionNode If(Expression<Func<OperationInvocation, bool>> condition, object result)
		{
			return this.If(condition, Decisions.Return(result));
		}

		/// <summary>
		/// Defines a default result.
		/// </summary>
		/// <param name="result">A result source to use if no case has been matched.</param>
		/// <returns>The same <see cref="DecisionNode"/> object.</returns>
		public DecisionNode Else(IDecisionExpressionSource result)
		{
			// Calling Else again replaces the previous default; only the last one is used.
			this.defaultResult = result;

			return this;
		}

		/// <summary>
		/// Defines a default result.
		/// </summary>
		/// <param name="result">A value to use if no case has been matched.</param>
		/// <returns>The same <see cref="DecisionNode"/> object.</returns>
		public DecisionNode Else(object result)
		{
			return this.Else(Decisions.Return(result));
		}

		/// <inheritdoc/>
		Expression IDecisionExpressionSource.CreateExpression(OperationContext context, ParameterExpression parameter, LabelTarget returnTarget)
		{
			// Without an Else the chain ends in a throw, so an unmatched invocation raises
			// OperationNotSupportedException at run time rather than yielding null.
			Expression defaultResult = this.defaultResult != null
				? this.defaultResult.CreateExpression(context, parameter, returnTarget)
				: this.CreateThrowExpression();

			// Walking the table backwards wraps each entry around the chain built so far, so the
			// first entry ends up outermost. For entries A, B and default D the result is if A
			// then ra else (if B then rb else D).
			foreach (DecisionEntry nextDecisionEntry in this.decisionTable.Reverse())
			{
				// Each condition lambda has its own parameter; rebinding it to the shared
				// parameter lets its body be inlined into the tree.
				Expression condition = ReplaceParameterVisitor.Visit(nextDecisionEntry.Condition.Parameters[0], parameter, nextDecisionEntry.Condition.Body);
				Expression ifTrue = nextDecisionEntry.Result.CreateExpression(context, parameter, returnTarget);

				defaultResult = Expression.IfThenElse(condition, ifTrue, defaultResult);
			}

			return defaultResult;
		}

		/// <summary>
		/// Returns a <see cref="System.Linq.Expressions.Expression"/> that represents a throw statement.
		/// </summary>
		/// <returns>A <see cref="System.Linq.Expressions.Expression"/> that represents a throw statement.</returns>
		private Expression CreateThrowExpression()
		{
			// The constructor is looked up by reflection, so OperationNotSupportedException must
			// keep a public constructor taking one string.
			return Expression.Throw(Expression.New(typeof(OperationNotSupportedException).GetConstructor(new[] { typeof(string) }), Expression.Constant("No decision found")));
		}
	}
}
