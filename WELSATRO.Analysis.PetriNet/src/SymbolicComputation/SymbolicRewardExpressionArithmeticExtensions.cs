/*
 * Turns inst(name) and acc(name) calls in parsed arithmetic into one of two results, chosen by the
 * substitute flag set at construction. With substitution it returns the stored reward expression
 * for that name; otherwise it keeps the call as a function node. The argument is parsed again by a
 * parser that knows only the reward names as variables, so it must be a bare reward name.
 */
using System;
using System.Collections.Generic;
using Antlr4.Runtime.Tree;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Grammars;

namespace WELSATRO.Analysis.PetriNet.SymbolicComputation
{
	/// <summary>
	/// A function extension builder for reward references.
	/// It intercepts functions with the name "inst" and "acc" and inserts the reward expressions 
	/// of the named variable or, in the case a composed net is exported with GSPNs, returns a 
	/// new higher-level function that will be replaced by the compositional generator.
	/// </summary>
	public class SymbolicRewardExpressionArithmeticExtensions : IFunctionBuilder
	{
		private readonly Dictionary<string, Expression> instantaneousRewards;
		private readonly Dictionary<string, Expression> accumulatedRewards;
		private readonly bool substitute;

		public SymbolicRewardExpressionArithmeticExtensions(IDictionary<string, Expression> instantaneousRewards, IDictionary<string, Expression> accumulatedRewards, bool substitute = true)
		{
			// The dictionaries are copied, so later changes to the caller's dictionaries do not
			// reach this builder.
			this.instantaneousRewards = new Dictionary<string, Expression>(instantaneousRewards);
			this.accumulatedRewards = new Dictionary<string, Expression>(accumulatedRewards);
			this.substitute = substitute;
		}

		public string ExtensionName => "Reward Reference (inst[1], acc[1])";

	public bool CanBuildFunction(string name, int numberOfParameters)
		{
			// Names are compared in lower case, so INST and Acc also match; exactly one parameter
			// is accepted.
			name = name.ToLower();

			return (name == "inst" || name == "acc") && numberOfParameters == 1;
		}

		public Expression BuildFunction(ArithmeticExpressionParser.FunctionContext functionContext, ArithmeticParser parser)
		{
			var name = functionContext.ID().GetText().ToLower();
			if (name != "inst" && name != "acc")
				throw new InvalidOperationException("Unrecognized reward reference function: " + name);

			if (functionContext._Expressions.Count != 1)
				throw new InvalidOperationException("Wrong number of parameters for reward reference function");

			// The allowed names are the union of both dictionaries. A name known only as an
			// accumulated reward therefore still parses inside inst, and the substitution lookup
			// rejects it later.
			var propList = new HashSet<string>(instantaneousRewards.Keys);
			propList.UnionWith(accumulatedRewards.Keys);
			var expressionParser = new ArithmeticParser(new IFunctionBuilder[0], new IVariableBuilder[] { new SimpleVariableBuilder("Rewards", propList) }, false);
			var result = functionContext._expr.Accept(expressionParser);
			var rewardVariable = result as VariableReference;
			// Any other expression shape, such as a number or a sum, fails here.
			if (rewardVariable == null)
				throw new InvalidOperationException("Parameter of reward reference function is not a reward variable: " + result);

			if (name == "inst")
			{
				if (substitute)
				{
					if (instantaneousRewards.ContainsKey(rewardVariable.Name))
					{
						return instantaneousRewards[rewardVariable.Name];
					}
					else
					{
						throw new InvalidOperationException("Unrecognized instantaneous reward variable: " + rewardVariable.Name);
					}
				}
				else
				{
					// Without substitution the call is rebuilt with the lower-cased name and the
					// parsed variable as its argument.
					return new Function(name, result);
				}
			}
			else
			{
				if (substitute)
				{
					if (accumulatedRewards.ContainsKey(rewardVariable.Name))
					{
						return accumulatedRewards[rewardVariable.Name];
					}
					else
					{
						throw new InvalidOperationException("Unrecognized accumulated reward variable: " + rewardVariable.Name);
					}
				}
				else
				{
					return new Function(name, result);
				}
			}
		}
	}
}
