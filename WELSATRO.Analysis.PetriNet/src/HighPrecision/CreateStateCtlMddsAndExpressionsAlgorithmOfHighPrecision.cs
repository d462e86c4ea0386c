/*
 * For each state-based reward configuration, builds a list of pairs, each joining the decision
 * diagram of a CTL condition with a compiled marking function for its reward, and stores the list
 * in Cache under the configuration name. Place rate rewards are first rewritten into CTL-based
 * rewards. Each reward then runs the shared EvaluateCtlExpressionAlgorithm once, and its result is
 * read right after that run. GetLambdaAndUpdater adds compiled derivatives for requested
 * sensitivity variables, taken from the unfolded parsed expression. Constant folding uses the
 * variable values converted to double.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using WELSATRO.Analysis.Common.PetriNet;
using System;
using System.Collections.Generic;
using System.Linq;
using PetriDotNet.Common;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers.Compiler;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions;
using PeterO.Numbers;
using System.Globalization;



namespace WELSATRO.Analysis.PetriNet.HighPrecision
{
	public class CreateStateCtlMddsAndExpressionsAlgorithmOfHighPrecision
		: AbstractAlgorithm
	{
		#region Inputs

		[Input]
		public List<StateBasedRewardConfiguration> StateBasedRewardConfigurations { get; set; }


		/// <summary>
		/// The analyzed Petri net
		/// </summary>
		[Input]
		public IPetriNet PetriNet { get; set; }

		/// <summary>
		/// The local markings of the subpetrinets
		/// </summary>
		[Input]
		public ILocalMarking[] LocalMarkings { get; set; }

		/// <summary>
		/// The values / defaults of the variables
		/// </summary>
		[Input]
		public Dictionary<string, EFloat> VariableValues { get; set; }

		/// <summary>
		/// Maps a configuration name to the variables to differentiate by; null, or a missing name,
		/// means that configuration gets no derivative functions.
		/// </summary>
		[Input, Optional]
		public Dictionary<string, HashSet<string>> SensitivitiesForRewards { get; set; }

		#endregion

		#region Dependencies

		/// <summary>
		/// Its CtlExpression is overwritten for every reward, so each result is consumed before the
		/// next Execute.
		/// </summary>
		[Dependency, ProvidedInputs("CtlExpression")]
		public EvaluateCtlExpressionAlgorithm EvaluateCtlExpressionAlgorithm { get; set; }

		#endregion


		#region Outputs

		[Output]
		public StateMddAndExpressionCache Cache { get; private set; }

		#endregion

		/// <summary>
		/// Differentiates symbolically first, then folds in the variable values as doubles. It
		/// compiles against a fresh MarkingExpressionManager, which becomes the lambda's
		/// ParameterUpdater.
		/// </summary>
		private LambdaAndUpdater GetLambdaAndUpdater(Expression baseExpression, string variable)
		{
			Expression newReduced = DerivateExpressionVisitor.Derivate(baseExpression, variable);

			newReduced = EvaluateConstantExpressionsVisitor.ReduceExpression(
				new Dictionary<string, int>(),
				VariableValues.ToDictionary(kv => kv.Key, kv => kv.Value.ToDouble()),
				newReduced,
				EvaluateConstantExpressionsVisitor.DefaultFunctionEvaluators);

			ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Derivate reward expression: {0}", newReduced);

			MarkingExpressionManager varAllocator = new MarkingExpressionManager(
				LocalMarkings, PetriNet.Places);

			var newReducedLambda = DotNetExpressionCompiler.CompileToLambda(newReduced, varAllocator);

			return new LambdaAndUpdater()
			{
				LambdaFunction = newReducedLambda,
				ParameterUpdater = varAllocator
			};
		}

		protected override void DoExecute()
		{
			Cache = new StateMddAndExpressionCache();

			List<IFunctionBuilder> functionBuilders = new List<IFunctionBuilder>();
			functionBuilders.AddRange(ArithmeticParser.DefaultFunctionBuilders);
			// Adds transition-rate functions, built from the net and the variable names, to the
			// default parser functions; identifiers resolve to place names or variable names.
			functionBuilders.Add(new IndependentTransitionRateArithmeticExtensions(PetriNet, VariableValues.Keys, true));

			var variableBuilders = new IVariableBuilder[]
			{
				new SimpleVariableBuilder("Places", new HashSet<string>(PetriNet.Places.Select(p => p.Name))),
				new SimpleVariableBuilder("Sensitivity", VariableValues.Keys)
			};

			foreach (StateBasedRewardConfiguration config in StateBasedRewardConfigurations)
			{
				CancellationToken.ThrowIfCancellationRequested();

				ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating MDDs and lambdas for reward configuration '{0}'",
					config.ConfigurationName);

				// The capacity counts only the CTL-based rewards; the place rate rewards appended
				// below grow the list.
				Cache[config.ConfigurationName] = new List<MddAndExpressionPair>(config.CtlBasedRewards.Count);

				var rewards = new List<CtlBasedReward>(config.CtlBasedRewards);

				// Each place rate reward becomes a CTL reward that holds while the place is marked
				// and is worth the scale factor times its token count. For example, scale 0.5 on
				// place P1 gives condition "P1>0" and reward "0.5*P1". The invariant culture keeps
				// the decimal separator a dot, and Single throws if the id matches no place or
				// several.
				rewards.AddRange(config.PlaceRateRewards.Select(prr => new CtlBasedReward()
				{ CtlExpression = PetriNet.Places.Single(p => p.Id == prr.ElementId).Name + ">0",
				  RewardExpression = prr.ScaleFactor.ToString(CultureInfo.InvariantCulture) + "*" + PetriNet.Places.Single(p => p.Id == prr.ElementId).Name }));

				foreach (var model in rewards)
				{
					CancellationToken.ThrowIfCancellationRequested();

					// The resulting MDD is read into the pair below before the next iteration
					// reruns this dependency with another expression.
					EvaluateCtlExpressionAlgorithm.CtlExpression = model.CtlExpression;
					EvaluateCtlExpressionAlgorithm.Execute();

					ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Compiling lambda from expression '{0}'",
						model.RewardExpression);

					var expression = ArithmeticParser.Parse(
						model.RewardExpression, functionBuilders.ToArray(), variableBuilders, false);

					// Folding substitutes the variable values, so the compiled lambda depends only
					// on the marking.
					var reducedExpression = EvaluateConstantExpressionsVisitor.ReduceExpression(
						new Dictionary<string, int>(),
						VariableValues.ToDictionary(kv => kv.Key, kv => kv.Value.ToDouble()),
						expression,
						EvaluateConstantExpressionsVisitor.DefaultFunctionEvaluators);

					ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Evaluated expression: {0}",
						reducedExpression);

					MarkingExpressionManager varAllocator = new MarkingExpressionManager(
						LocalMarkings, PetriNet.Places);

					var lambdaExpression = DotNetExpressionCompiler.CompileToLambda(reducedExpression, varAllocator);

					var mapping = new MddAndExpressionPair()
					{
						MddGraph = EvaluateCtlExpressionAlgorithm.CtlResultMdd,
						MddRoot = EvaluateCtlExpressionAlgorithm.CtlResultMddRoot,
						BasicFunction = new LambdaAndUpdater()
						{
							LambdaFunction = lambdaExpression,
							ParameterUpdater = varAllocator
						}
					};

					// Pairs keep the order of rewards: CTL-based rewards first, then converted
					// place rate rewards.
					Cache[config.ConfigurationName].Add(mapping);

					/* Create expressions for the derivates. */

					ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Creating expressions for derivate rewards...");

					if (SensitivitiesForRewards != null &&
						SensitivitiesForRewards.ContainsKey(config.ConfigurationName))
					{
						foreach (var variable in SensitivitiesForRewards[config.ConfigurationName])
						{
							// The unfolded expression is passed so that the variable is still
							// symbolic when differentiated.
							var rv = GetLambdaAndUpdater(expression, variable);
							mapping.FunctionsForDerivates.Add(variable, rv);
						}
					}


				}
			}
		}
	}
}
