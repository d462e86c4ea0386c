/*
 * For each event-based reward configuration, builds the decision diagrams of its source and target
 * CTL conditions. It also builds a compiled marking function for each selected transition, and
 * stores the results in Cache by configuration name and transition id. DoExecute runs the shared
 * EvaluateCtlExpressionAlgorithm twice per configuration and reads its results right after each
 * run. It then parses the reward function, multiplies it by the transition's rate or weight and
 * compiles the product. GetLambdaAndUpdater adds a compiled derivative for each requested
 * sensitivity variable. Constant folding uses the variable values converted to double.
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



namespace WELSATRO.Analysis.PetriNet.HighPrecision
{
	public class CreateEventCtlMddsAndExpressionsAlgorithmOfHighPrecision
		: AbstractAlgorithm
	{
		#region Inputs

		/// <summary>
		/// Each configuration produces one cache entry keyed by its ConfigurationName, holding one
		/// pair per selected transition.
		/// </summary>
		[Input]
		public List<EventBasedRewardConfiguration> EventBasedRewardConfigurations { get; set; }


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
		/// Maps a configuration name to the variables to differentiate by; when this is null or
		/// lacks the name, that configuration gets no derivative functions.
		/// </summary>
		[Input, Optional]
		public Dictionary<string, HashSet<string>> SensitivitiesForRewards { get; set; }

		#endregion

		#region Dependencies

		/// <summary>
		/// Reused for every CTL evaluation; its CtlExpression is overwritten before each Execute,
		/// so its results must be read before the next run.
		/// </summary>
		[Dependency, ProvidedInputs("CtlExpression")]
		public EvaluateCtlExpressionAlgorithm EvaluateCtlExpressionAlgorithm { get; set; }

		#endregion


		#region Outputs

		[Output]
		public EventMddAndExpressionCache Cache { get; private set; }

		#endregion

		/// <summary>
		/// Differentiates baseExpression symbolically by variable first and only then folds in the
		/// current variable values, so the variables are still symbolic when differentiated. The
		/// result is compiled against a fresh MarkingExpressionManager, which is returned as the
		/// ParameterUpdater paired with the lambda.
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
			Cache = new EventMddAndExpressionCache();

			List<IFunctionBuilder> functionBuilders = new List<IFunctionBuilder>();
			functionBuilders.AddRange(ArithmeticParser.DefaultFunctionBuilders);
			// Adds functions that refer to transition rates, built from the net and the variable
			// names, to the default parser functions.
			functionBuilders.Add(new IndependentTransitionRateArithmeticExtensions(PetriNet, VariableValues.Keys, true));

			// Identifiers in reward expressions resolve either to place names or to variable
			// names.
			var variableBuilders = new IVariableBuilder[]
			{
				new SimpleVariableBuilder("Places", new HashSet<string>(PetriNet.Places.Select(p => p.Name))),
				new SimpleVariableBuilder("Sensitivity", VariableValues.Keys)
			};

			foreach (EventBasedRewardConfiguration config in EventBasedRewardConfigurations)
			{
				CancellationToken.ThrowIfCancellationRequested();

				ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating MDDs and lambdas for reward configuration '{0}'",
					config.ConfigurationName);

				var sourceTargetCache = new Dictionary<string, EventMddAndExpressionPair>();
				Cache[config.ConfigurationName] = sourceTargetCache;

				// calculate CTL => compile MDD
				var ctlCondition = string.Format(
					"({0}) & EX({1})",
					config.CtlSource,
					config.CtlTarget);

				// The source condition holds in states that satisfy the source formula and have a
				// successor satisfying the target. For example, source "P1>0" and target "P2>0"
				// give "(P1>0) & EX(P2>0)".
				EvaluateCtlExpressionAlgorithm.CtlExpression = ctlCondition;
				EvaluateCtlExpressionAlgorithm.Execute();
				var ctlSourceMddGraph = EvaluateCtlExpressionAlgorithm.CtlResultMdd;
				var ctlSourceMddRoot = EvaluateCtlExpressionAlgorithm.CtlResultMddRoot;

				// The first run's results are already copied to locals, because this second run
				// overwrites the dependency's outputs.
				EvaluateCtlExpressionAlgorithm.CtlExpression = config.CtlTarget;
				EvaluateCtlExpressionAlgorithm.Execute();
				var ctlTargetMddGraph = EvaluateCtlExpressionAlgorithm.CtlResultMdd;
				var ctlTargetMddRoot = EvaluateCtlExpressionAlgorithm.CtlResultMddRoot;


				foreach (string transitionId in config.SelectedTransitionIds)
				{
					// Single throws when no transition, or more than one, has this id.
					var transition = PetriNet.Transitions.Single(t => t.Id == transitionId);

					var item = new EventMddAndExpressionPair()
					{
						SourceMddGraph = ctlSourceMddGraph,
						SourceMddRoot = ctlSourceMddRoot,
						TargetMddGraph = ctlTargetMddGraph,
						TargetMddRoot = ctlTargetMddRoot
					};

					// Add throws if the same transition id is selected twice in one configuration;
					// all transitions of a configuration share the same source and target
					// diagrams.
					sourceTargetCache.Add(transitionId, item);

					var functionExpression = ArithmeticParser.Parse(
						config.Function,
						functionBuilders.ToArray(),
						variableBuilders,
						false);

					// The basic reward is the transition's numeric rate or weight times the reward
					// function; for example, rate 2 and function "P1" give 2*P1, and folding then
					// leaves only the marking-dependent parts.
					Expression completeExpression = new ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree.Multiply(
						ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree.ConstantValue.Create(transition.RateOrWeight),
						functionExpression);

					completeExpression = EvaluateConstantExpressionsVisitor.ReduceExpression(
						new Dictionary<string, int>(),
						VariableValues.ToDictionary(kv => kv.Key, kv => kv.Value.ToDouble()),
						completeExpression,
						EvaluateConstantExpressionsVisitor.DefaultFunctionEvaluators);

					// For derivatives the rate comes from the transition's rate function rather
					// than the fixed number, so a sensitivity variable inside the rate still
					// counts. This product is left unfolded so its variables stay symbolic until
					// differentiation.
					var transitionRateExpression = new ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree.Multiply(
						ArithmeticParser.Parse(
							transition.RateFunction,
							functionBuilders.ToArray(),
							variableBuilders,
							false),
						functionExpression);

					ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Evaluated expression: {0}", completeExpression);
					ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Whole expression: {0}", transitionRateExpression);

					// Each compiled lambda gets its own manager, stored alongside it as its
					// ParameterUpdater.
					MarkingExpressionManager varAllocator = new MarkingExpressionManager(
						LocalMarkings, PetriNet.Places);

					var lambdaExpression = DotNetExpressionCompiler.CompileToLambda(completeExpression, varAllocator);

					item.BasicFunction = new LambdaAndUpdater()
					{
						LambdaFunction = lambdaExpression,
						ParameterUpdater = varAllocator
					};

					// Derivative functions are added only for configurations named in
					// SensitivitiesForRewards, one per listed variable.
					if (SensitivitiesForRewards != null &&
						SensitivitiesForRewards.ContainsKey(config.ConfigurationName))
					{
						foreach (var variable in SensitivitiesForRewards[config.ConfigurationName])
						{
							var rv = GetLambdaAndUpdater(transitionRateExpression, variable);
							item.FunctionsForDerivates.Add(variable, rv);
						}
					}
				}
			}
		}
	}
}
