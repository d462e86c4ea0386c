/*
 * Computes an expected reward E(R) as the sum over states of the state's reward times InputVector
 * at that state, using EFloat arithmetic rounded to PrecisionContext, and optionally the
 * derivative of that sum for each sensitivity variable. State-based rewards come from cached MDD
 * and expression pairs: each pair's MDD selects states, and a compiled function gives each state's
 * reward. Transition impulse rewards add rate times scale factor times the vector entry for every
 * state in which the transition is enabled. The derivatives follow the same paths, using
 * derivative functions and derivative rate providers. All outputs are reset at the start of each
 * execution.
 */
using System;
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using PeterO.Numbers;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;

namespace WELSATRO.Analysis.PetriNet.HighPrecision
{
	public class StateRewardCalculationFromSymbolicStateSpaceAlgorithmOfHighPrecision : AbstractAlgorithm
	{
		[InputAttribute]
		public StateBasedRewardConfiguration RewardConfiguration { get; set; }

		[InputAttribute]
		public INamedElements TransitionIdAndIndexMapping { get; set; }

		[InputAttribute]
		public EContext PrecisionContext { get; set; }

		[InputAttribute]
		public ITransitionRateProvider<EFloat> TransitionRateProvider { get; set; }

		// D(z)/D(sensitiveParam)
		[InputAttribute]
		public Dictionary<string, ITransitionRateProvider<EFloat>> DerivateTransitionRateProviders { get; set; }

		[InputAttribute]
		public ISymbolicStateSpace SymbolicStateSpace { get; set; }

		[InputAttribute]
		public IIndependentLocalStateTransitions LocalStateTransitions { get; set; }

		[InputAttribute]
		public StateMddAndExpressionCache Cache { get; set; }

		[InputAttribute]
		public IVector<EFloat> InputVector { get; set; }

		[InputAttribute]
		[OptionalAttribute]
		public HashSet<string> SensitivityVariables { get; set; }

		// D(E(R))/D(sensitiveParam)
		[OutputAttribute]
		public Dictionary<string, EFloat> RewardDerivates { get; private set; }

		// E(R)
		[OutputAttribute]
		public EFloat Reward { get; private set; }

		protected override void DoExecute()
		{
			// Initialize all outputs
			RewardDerivates = new Dictionary<string, EFloat>();
			// Every sensitivity variable starts at zero, so the read-then-add updates below always
			// find a key; with no variables the derivative dictionary stays empty.
			if (SensitivityVariables != null)
			{
				foreach (var sensitiveParam in SensitivityVariables)
				{
					RewardDerivates.Add(sensitiveParam, EFloat.Zero);
				}
			}
			Reward = EFloat.Zero;

			ProgressReporter.ReportMessage(ReportMessageLevel.Debug,
			                               "Symbolic state reward calculation for configuration '{0}'",
			                               RewardConfiguration.ConfigurationName);

			// The cache is consulted only when the configuration has CTL or place-rate rewards.
			if (RewardConfiguration.CtlBasedRewards.Count > 0 || RewardConfiguration.PlaceRateRewards.Count > 0)
			{
				var mddAndExpressionPairs = Cache[RewardConfiguration.ConfigurationName];

				if (mddAndExpressionPairs == null)
				{
					throw new InvalidOperationException("MDDs for reward calculation not found in cache");
				}

				CancellationToken.ThrowIfCancellationRequested();
				ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Calculating reward from CTL MDDs...");
				foreach (var mddAndExpr in mddAndExpressionPairs)
				{
					CancellationToken.ThrowIfCancellationRequested();
					// One iterator runs per pair, over the states inside that pair's MDD; a state
					// that lies in several MDDs receives a contribution from each pair.
					var iterator = SymbolicStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.MddConstrained(mddAndExpr.MddGraph, mddAndExpr.MddRoot));


					while (iterator.MoveNext())
					{
						var lambdaAndUpdater = mddAndExpr.BasicFunction;

						int[] p;
						double[] x;
						// The updater turns the state's per-level indices into the int and double
						// argument arrays that the compiled function expects.
						lambdaAndUpdater.ParameterUpdater.UpdateParameter(iterator.Indices, out p, out x);
						var rewardOfIteratorState = lambdaAndUpdater.LambdaFunction(p, x);

						// High precision calculations
						Reward = Reward.Add(EFloat.FromDouble(rewardOfIteratorState).Multiply(InputVector[iterator.CurrentValue], PrecisionContext), PrecisionContext);

						if (SensitivityVariables != null)
						{
							foreach (var sensitiveParam in SensitivityVariables)
							{
								CalculateReward(mddAndExpr, iterator, sensitiveParam);
							}
						}
					}
				}
			}

			ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Calculating reward from enabled transitions...");
			foreach (var cr in RewardConfiguration.TransitionImpulseRewards)
			{
				CancellationToken.ThrowIfCancellationRequested();
				// The numeric index selects the enabledness guide, while the rate providers below
				// are looked up by the string id.
				var transitionIndex = TransitionIdAndIndexMapping[cr.ElementId];
				var iterator = SymbolicStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.TransitionIsEnabled(LocalStateTransitions, transitionIndex));

				while (iterator.MoveNext())
				{
					// For example, a rate of 3, a scale factor of 0.5 and a vector entry of 0.2
					// add 0.3.
					Reward = Reward.Add(TransitionRateProvider[cr.ElementId].Multiply(EFloat.FromDouble(cr.ScaleFactor), PrecisionContext).Multiply(InputVector[iterator.CurrentValue], PrecisionContext), PrecisionContext);
					
					if (SensitivityVariables != null)
					{
						foreach (var sensitiveParam in SensitivityVariables)
						{
							// DerivateTransitionRateProviders needs an entry for every sensitivity
							// variable; otherwise the dictionary indexer throws.
							RewardDerivates[sensitiveParam] = RewardDerivates[sensitiveParam].Add(DerivateTransitionRateProviders[sensitiveParam][cr.ElementId].Multiply(EFloat.FromDouble(cr.ScaleFactor), PrecisionContext).Multiply(InputVector[iterator.CurrentValue], PrecisionContext), PrecisionContext);
						}
					}
					
				}
			}
		}

		/// <summary>
		/// Mirrors the state-reward step in DoExecute, but uses the derivative function stored for
		/// the given variable; the pair must contain an entry for that variable.
		/// </summary>
		private void CalculateReward(MddAndExpressionPair pair, ISymbolicStateSpaceIterator iterator, string derivate)
		{
			var lambdaAndUpdater = pair.FunctionsForDerivates[derivate];
			int[] p;
			double[] x;
			lambdaAndUpdater.ParameterUpdater.UpdateParameter(iterator.Indices, out p, out x);
			var rewardOfIteratorState = lambdaAndUpdater.LambdaFunction(p, x);

			// High precision calculations
			RewardDerivates[derivate] = RewardDerivates[derivate].Add(EFloat.FromDouble(rewardOfIteratorState).Multiply(InputVector[iterator.CurrentValue], PrecisionContext), PrecisionContext);
		}
	}
}
