/*
 * Parses the configured reward expression with the default function builders plus one extension
 * built from the named reward expressions, then evaluates it into a single symbolic Reward.
 */
using System;
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.PetriNet.Rewards;
using ZetaModelChecker.TemporalLogics.Arithmetic;
using ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace WELSATRO.Analysis.PetriNet.SymbolicComputation
{
	/// <summary>
	/// This algorithm calculates a complex reward as a simple expression.
	/// </summary>
	public class SymbolicComplexRewardCalculationAlgorithm : AbstractAlgorithm
	{
		[Input]
		public Dictionary<string, Expression> RewardExpressions { get; set; }

		[Input]
		public RewardBasedRewardConfiguration RewardConfiguration { get; set; }

		[Input]
		public IConstantProvider Constants { get; set; }

		[Output]
		public Expression Reward { get; private set; }

		[Input]
		public Func<Expression, Expression> Evaluate { get; set; }

		[Input]
		public Func<string, IFunctionBuilder[], IVariableBuilder[], bool, Expression> Parse { get; set; }

		protected override void DoExecute()
		{
			CancellationToken.ThrowIfCancellationRequested();

			// Reset before parsing, so if Parse or Evaluate throws, the output holds zero rather
			// than an earlier result.
			Reward = Constants.Zero();

			ProgressReporter.ReportMessage(ReportMessageLevel.Info,
				"Calculating complex reward: {0}", RewardConfiguration.ConfigurationName);

			// One slot larger than the default builder list; the extra last slot holds the
			// reward-expression extension.
			IFunctionBuilder[] functionBuilders = new IFunctionBuilder[ArithmeticParser.DefaultFunctionBuilders.Length + 1];
			ArithmeticParser.DefaultFunctionBuilders.CopyTo(functionBuilders, 0);
			functionBuilders[ArithmeticParser.DefaultFunctionBuilders.Length] =
				new SymbolicRewardExpressionArithmeticExtensions(
					RewardExpressions, new Dictionary<string, Expression>(), true);
			// The parsed tree is passed once to the supplied Evaluate delegate, and its result
			// replaces the zero set above.
			Expression result = Parse(RewardConfiguration.RewardExpression, functionBuilders, new IVariableBuilder[0], true);
			Reward = Evaluate(result);
		}
	}
}
