/*
 * Gives the arithmetic parser inst(name) and acc(name), which refer to previously computed
 * instantaneous and accumulated rewards. With substitution on, each call becomes a constant taken
 * from the matching dictionary. Otherwise it stays a function node with the lowercased name.
 */
using System;
using System.Collections.Generic;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Grammars;

namespace WELSATRO.Analysis.PetriNet.Rewards
{
	public class RewardExpressionArithmeticExtensions : IFunctionBuilder, IFunctionExtension
	{
		private readonly IDictionary<string, double> instantaneousRewards;
		private readonly IDictionary<string, double> accumulatedRewards;
		/// <summary>
		/// True to replace reward references by their values, false to keep them as function nodes.
		/// </summary>
		private readonly bool substitute;

		public RewardExpressionArithmeticExtensions(IDictionary<string,double> instantaneousRewards, IDictionary<string,double> accumulatedRewards, bool substitute = true)
		{
			this.instantaneousRewards = instantaneousRewards;
			this.accumulatedRewards = accumulatedRewards;
			this.substitute = substitute;
		}

		public string ExtensionName
		{
			get { return "Reward Reference (inst[1], acc[1])"; }
		}

		public bool CanBuildFunction(string name, int numberOfParameters)
		{
			name = name.ToLower();
			// Matching is case-insensitive: "Acc" with one parameter is accepted.
			return ((name == "inst" || name == "acc") && numberOfParameters == 1);
		}

		public Expression BuildFunction(ArithmeticExpressionParser.FunctionContext functionContext, ArithmeticParser parser)
		{
			string functionName = functionContext.ID().GetText().ToLower();
			if (functionName != "inst" && functionName != "acc")
			{
				throw new InvalidOperationException("Unrecognized reward reference function: " + functionName);
			}
			if (functionContext._Expressions.Count != 1)
			{
				throw new InvalidOperationException("Wrong number of parameters for reward reference function");
			}

			// The argument may name a reward from either dictionary; the function name then
			// decides which dictionary must contain it.
			HashSet<string> allRewardNames = new HashSet<string>(instantaneousRewards.Keys);
			allRewardNames.UnionWith(accumulatedRewards.Keys);
			ArithmeticParser processReferedReward = new ArithmeticParser(
				new IFunctionBuilder[0],
				new IVariableBuilder[]
					{
						new SimpleVariableBuilder("Rewards", allRewardNames),
					},
				false);
			// Parsed with no functions and only reward names as variables, so only a bare reward
			// name passes the check below.
			Expression parameterExpression = functionContext._expr.Accept(processReferedReward);
			var transitionVariable = parameterExpression as VariableReference;
			if (transitionVariable == null)
			{
				throw new InvalidOperationException("Parameter of reward reference function is not a reward variable: " + parameterExpression);
			}
			if (functionName == "inst")
			{
				if (substitute)
				{
					// Example: inst(R1) with instantaneous rewards {R1: 0.5} becomes the constant
					// 0.5, while a name present only among the accumulated rewards parses but
					// throws here.
					if (instantaneousRewards.ContainsKey(transitionVariable.Name))
					{
						return ConstantValue.Create(instantaneousRewards[transitionVariable.Name]);
					}
					else
					{
						throw new InvalidOperationException("Unrecognized instantaneous reward variable: " +
						                                    transitionVariable.Name);
					}
				}
				else
				{
					// Uses the lowercased name, not the text as written.
					return new Function(functionName, parameterExpression);
				}
			}
			else
			{
				if (substitute)
				{
					// Same lookup as for inst, checked against the accumulated rewards.
					if (accumulatedRewards.ContainsKey(transitionVariable.Name))
					{
						return ConstantValue.Create(accumulatedRewards[transitionVariable.Name]);
					}
					else
					{
						throw new InvalidOperationException("Unrecognized accumulated reward variable: " +
						                                    transitionVariable.Name);
					}
				}
				else
				{
					return new Function(functionName, parameterExpression);
				}
			}
		}
	}
}
