/*
 * Extends the arithmetic parser with the one-argument functions inst(name) and acc(name), which
 * refer to instantaneous and accumulated rewards. CanBuildFunction tells the parser which calls to
 * route here, and BuildFunction checks the call again before building it. With substitution on, a
 * call becomes a constant holding the named reward's EFloat value from the matching dictionary.
 * With substitution off, it stays a function node whose argument is the variable.
 */
using System.Collections.Generic;
using Antlr4.Runtime.Misc;
using PeterO.Numbers;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Grammars;

namespace WELSATRO.Analysis.PetriNet.HighPrecision
{
	public class RewardExpressionArithmeticExtensionsOfHighPrecision : IFunctionBuilder ,  IFunctionExtension
	{
		private readonly IDictionary<string, EFloat> instantaneousRewards;
		private readonly IDictionary<string, EFloat> accumulatedRewards;
		/// <summary>
		/// Defaults to true in the constructor. Both dictionaries are kept by reference, so values
		/// added or changed later are visible to later calls.
		/// </summary>
		private readonly bool substitute;

		public RewardExpressionArithmeticExtensionsOfHighPrecision(IDictionary<string, EFloat> instantaneousRewards, IDictionary<string, EFloat> accumulatedRewards, bool substitute = true)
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
			// Matching ignores case, so INST(x) and Acc(x) are accepted as well.
			name = name.ToLower();

			return (name == "inst" || name == "acc") && numberOfParameters == 1;
		}

		public Expression BuildFunction([NotNull] ArithmeticExpressionParser.FunctionContext functionContext, [NotNull] ArithmeticParser parser)
		{
			var functionName = functionContext.ID().GetText().ToLower();

			if (functionName != "inst" && functionName != "acc")
			{
				throw new System.InvalidOperationException("Unrecognized reward reference function: " + functionName);
			}

			if (functionContext._Expressions.Count != 1)
			{
				throw new System.InvalidOperationException("Wrong number of parameters for reward reference function");
			}

			// The argument is parsed with no functions and only reward names as variables, so only
			// a bare reward name yields a VariableReference. The name set is the union of both
			// dictionaries' keys, so a name that is only an accumulated reward still parses inside
			// inst() and is then rejected by the lookup below.
			var rewardNames = new HashSet<string>(instantaneousRewards.Keys);
			rewardNames.UnionWith(accumulatedRewards.Keys);

			var parserForParameter = new ArithmeticParser(new IFunctionBuilder[] { },
			                                              new[] { new SimpleVariableBuilder("Rewards", rewardNames) }, false);

			var parameter = functionContext._expr.Accept(parserForParameter);

			var variable = parameter as VariableReference;

			if (variable == null)
			{
				throw new System.InvalidOperationException("Parameter of reward reference function is not a reward variable: " + parameter);
			}

			if (functionName == "inst")
			{
				if (substitute)
				{
					if (instantaneousRewards.ContainsKey(variable.Name))
					{
						return ConstantValue.Create(instantaneousRewards[variable.Name]);
					}
					throw new System.InvalidOperationException("Unrecognized instantaneous reward variable: " + variable.Name);
				}
				// Without substitution, the node keeps the lowercased function name.
				return new Function(functionName, new[] { parameter });
			}
			else
			{
				if (substitute)
				{
					if (accumulatedRewards.ContainsKey(variable.Name))
					{
						return ConstantValue.Create(accumulatedRewards[variable.Name]);
					}
					throw new System.InvalidOperationException("Unrecognized accumulated reward variable: " + variable.Name);
				}
				return new Function(functionName, new[] { parameter });
			}
		}
	}
}
