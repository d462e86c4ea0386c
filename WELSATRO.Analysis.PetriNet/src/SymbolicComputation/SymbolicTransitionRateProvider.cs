/*
 * Builds symbolic rate expressions for every transition of a Petri net. Each transition's rate
 * function is parsed, its constant parts are folded with the supplied variable values, and the
 * result is stored both by position and by transition id. One constructor folds with double
 * values; the other folds with high-precision EFloat values under the given EContext.
 */
using System.Collections.Generic;
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using PeterO.Numbers;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace WELSATRO.Analysis.PetriNet.SymbolicComputation
{
	public class SymbolicTransitionRateProvider : BaseTransitionRateProvider<Expression>
	{
		public SymbolicTransitionRateProvider(IPetriNet petriNet, Dictionary<string, double> variableValues = null)
		{
			var transitionCount = petriNet.Transitions.Count;
			NumberOfTransitions = transitionCount;
			transitionRatesById = new Dictionary<string, Expression>(transitionCount);
			transitionRatesByIndex = new Expression[transitionCount];

			for (var index = 0; index < transitionCount; index++)
			{
				// Every transition must implement ITransition, or the cast throws
				// InvalidCastException.
				var transition = (ITransition)petriNet.Transitions[index];

				var parsedExpression = ArithmeticParser.Parse(transition.RateFunction);
				parsedExpression = EvaluateConstantExpressionsVisitor.ReduceExpression(variableValues: variableValues, expression: parsedExpression);
				transitionRatesByIndex[index] = parsedExpression;
				// Two transitions with the same id make Add throw ArgumentException.
				transitionRatesById.Add(transition.Id, parsedExpression);
			}
		}

		public SymbolicTransitionRateProvider(IPetriNet petriNet, EContext context, Dictionary<string, EFloat> variableValues = null)
		{
			int transitionCount = petriNet.Transitions.Count;
			NumberOfTransitions = transitionCount;
			transitionRatesById = new Dictionary<string, Expression>(transitionCount);
			transitionRatesByIndex = new Expression[transitionCount];

			for (var index = 0; index < transitionCount; index++)
			{
				var transition = (ITransition)petriNet.Transitions[index];

				var parsedExpression = ArithmeticParser.Parse(transition.RateFunction);
				// Same steps as the double-valued constructor, but constants are folded with
				// EFloat arithmetic under the supplied context.
				parsedExpression = EvaluateHighPrecisionConstantExpressionsVisitor.ReduceHighPrecisionExpression(context: context, variableValues: variableValues, expression: parsedExpression);
				transitionRatesByIndex[index] = parsedExpression;
				transitionRatesById.Add(transition.Id, parsedExpression);
			}
		}

		/// <summary>
		/// Both overloads report every transition as relevant, whatever its id or index.
		/// </summary>
		public override bool IsTransitionRelevant(string transitionId) => true;

		public override bool IsTransitionRelevant(int transitionIndex) => true;
	}
}
