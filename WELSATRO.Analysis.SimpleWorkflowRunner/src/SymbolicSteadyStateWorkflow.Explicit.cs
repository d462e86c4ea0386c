/*
 * Runs the symbolic steady-state analysis on an explicitly explored state space instead of a
 * decision diagram. The net is converted with the sensitivity values, its reachable markings are
 * explored, and ComposeExplicitGenerator turns them into a dense symbolic generator that
 * SolveSteadyState solves. ExplicitStateReward then weights each state-reward term by the state's
 * probability. Both helpers are internal static, so the high-precision workflow calls them with
 * its own constant provider.
 */
using System;
using System.Linq;
using System.Threading;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.StateSpace;
using WELSATRO.Analysis.PetriNet.SymbolicComputation;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using StateBasedRewardConfiguration = WELSATRO.Analysis.PetriNet.Rewards.StateBasedRewardConfiguration;
using ZetaModelChecker.TemporalLogics.Arithmetic;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;

namespace WELSATRO.Analysis.SimpleWorkflowRunner
{
    public partial class SymbolicSteadyStateWorkflow
    {
        /// <summary>
        /// The same analysis on the explicit state space: the generator is built from the reachable
        /// markings and the rewards are summed over them. As in the explicit analysis workflow, CTL
        /// reward components can't be evaluated and event rewards are skipped.
        /// </summary>
        private void CalculateFromExplicitStateSpace(CancellationToken token)
        {
            var constants = ConstantProvider.Double;

            // Without a current sensitivity configuration the collection's default values are
            // used.
            var values = welsatroPetriNet.CurrentSensitivityConfiguration == null ? welsatroPetriNet.SensitivityNetParameterCollection.GetDefaultValues()
                                                                             : welsatroPetriNet.CurrentSensitivityConfiguration.GetValues();

            var converter = new PetriToolNetConverterAlgorithm();
            converter.ProgressReporter = progressReporter.GetNew("Net Converter");
            converter.CancellationToken = token;
            converter.InputNet = welsatroPetriNet;
            converter.VariableValues = values;
            converter.Execute();

            var convertedToWelsatroPetriNet = converter.OutputNet;

            var placeInfo = new NamedElementsDictionary(convertedToWelsatroPetriNet.Places.Select(p => p.Id).ToArray());
            var transitionInfo = new NamedElementsDictionary(convertedToWelsatroPetriNet.Transitions.Select(t => t.Id).ToArray());

            // Free parameters are left out of the value map handed to the rate provider, so that
            // provider gets no numbers for them.
            var transitionRateProvider = new SymbolicTransitionRateProvider(convertedToWelsatroPetriNet, values.Where(kv => !freeParameters.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value));

            var stateSpaceAlgorithm = new StateSpaceExplorationAlgorithm();
            stateSpaceAlgorithm.PetriNet = convertedToWelsatroPetriNet;
            stateSpaceAlgorithm.ProgressReporter = progressReporter.GetNew("Explicit State Space");
            stateSpaceAlgorithm.CancellationToken = token;
            stateSpaceAlgorithm.Execute();

            var stateSpace = stateSpaceAlgorithm.ModelStateSpace;
            // Runs before the generator and reward sums, which both iterate StatesById.
            stateSpace.FillStatesById();

            var generator = ComposeExplicitGenerator(stateSpace, transitionRateProvider, constants);

            // Folds constant subexpressions; it serves the solver, the complex rewards and, under
            // the Simplify policy or higher, each state reward.
            Func<Expression, Expression> simple = EvaluateConstantExpressionsVisitor.ReduceExpression;

            var pi = SolveSteadyState(generator, constants, simple, token);

            foreach (var rewardConfiguration in stateBasedRewardConfigurations)
            {
                var result = ExplicitStateReward(rewardConfiguration, stateSpace, pi, placeInfo, transitionInfo, transitionRateProvider, constants);

                // Below Simplify the reward is kept as ExplicitStateReward built it.
                if (policy >= SymbolicEvaluationPolicy.Simplify)
                    result = simple(result);

                RewardExpressions.Add(rewardConfiguration.ConfigurationName, result);
                AnalysisResults.Add(new AnalysisResultOfReward<Expression>(rewardConfiguration.ConfigurationName, rewardConfiguration.ConfigurationName, result, result.ToString()));
            }

            if (eventBasedRewardConfigurations.Count > 0)
            {
                progressReporter.ReportMessage(ReportMessageLevel.Warning, "Event rewards can't be evaluated on an explicit state space and are skipped");
            }

            // Runs after the state rewards are in RewardExpressions.
            CalculateComplexRewards(constants, simple, token);
        }

        /// <summary>
        /// Builds the symbolic generator as the EDD composer does: summed rates off the diagonal,
        /// explicit zeros elsewhere, and every diagonal entry minus its row sum.
        /// </summary>
        internal static IMatrix<Expression> ComposeExplicitGenerator(StateSpaceGraph stateSpace, ITransitionRateProvider<Expression> transitionRateProvider, IConstantProvider constants)
        {
            // The dense matrix is NumberOfStates square; entries start out null until they are
            // filled below.
            var generator = new ArrayMatrix<Expression>(OperationContext.Default, stateSpace.NumberOfStates, stateSpace.NumberOfStates);
            foreach (var source in stateSpace.StatesById)
            {
                foreach (var transitionToTarget in source.ReachableMarkings)
                {
                    // Self-loops are skipped, because they leave the state unchanged and would
                    // cancel out of the diagonal anyway.
                    if (transitionToTarget.Value.Index != source.Index)
                    {
                        var rate = transitionRateProvider[transitionToTarget.Key];
                        var entry = generator[source.Index, transitionToTarget.Value.Index];
                        // Transitions that lead to the same target are summed, e.g. rates a and c
                        // from state 0 to state 1 give a + c at [0, 1].
                        generator[source.Index, transitionToTarget.Value.Index] = entry == null ? rate : entry + rate;
                    }
                }
            }

            // The second pass fills every null off-diagonal entry with an explicit zero, so that
            // no cell stays null for the solver.
            var zero = constants.Zero();
            for (var i = 0; i < generator.Rows; i++)
            {
                // The diagonal starts from zero and collects the row's off-diagonal rates.
                generator[i, i] = zero;
                for (var j = 0; j < generator.Columns; j++)
                {
                    if (i != j)
                    {
                        if (generator[i, j] == null)
                        {
                            generator[i, j] = zero;
                        }
                        else
                        {
                            // Only nonzero (non-null) entries are added, so the diagonal
                            // expression holds no zero terms.
                            generator[i, i] = generator[i, i] + generator[i, j];
                        }
                    }
                }

                // The negated sum makes every row add up to zero, e.g. rates a to state 1 and b to
                // state 2 give the row −(a + b), a, b.
                generator[i, i] = -generator[i, i];
            }

            return generator;
        }

        /// <summary>
        /// Sums a state reward over the markings as the symbolic state reward calculation does:
        /// tokens times scale factor where the place is marked, and rate times scale factor where
        /// the transition is enabled, each times the state's probability.
        /// </summary>
        internal static Expression ExplicitStateReward(StateBasedRewardConfiguration rewardConfiguration, StateSpaceGraph stateSpace, IVector<Expression> pi, INamedElements placeInfo, INamedElements transitionInfo, ITransitionRateProvider<Expression> transitionRateProvider, IConstantProvider constants)
        {
            // CTL components need a formula evaluation that this summation can't do, so the whole
            // reward is refused rather than partly computed.
            if (rewardConfiguration.CtlBasedRewards.Count > 0)
            {
                throw new InvalidOperationException("Can't evaluate reward with CTL expression component explicitly");
            }

            var reward = constants.Zero();

            foreach (var placeReward in rewardConfiguration.PlaceRateRewards)
            {
                var placeIndex = placeInfo[placeReward.ElementId];
                // States with no tokens in the place are skipped, because they would only add zero
                // terms.
                foreach (var state in stateSpace.StatesById.Where(m => m.State[placeIndex] > 0))
                {
                    // Tokens and scale factor are multiplied as numbers first, e.g. 2 tokens with
                    // scale 0.5 give the constant 1, which is then multiplied by the state's
                    // probability.
                    reward += constants.Value(state.State[placeIndex] * placeReward.ScaleFactor) * pi[state.Index];
                }
            }

            foreach (var transitionReward in rewardConfiguration.TransitionImpulseRewards)
            {
                var transitionIndex = transitionInfo[transitionReward.ElementId];
                // Counts only states whose ReachableMarkings has an entry keyed by the
                // transition's index; each such state adds its term once.
                foreach (var state in stateSpace.StatesById.Where(m => m.ReachableMarkings.ContainsKey(transitionIndex)))
                {
                    // The rate stays symbolic, so free parameters remain as variables in the sum.
                    reward += transitionRateProvider[transitionReward.ElementId] * constants.Value(transitionReward.ScaleFactor) * pi[state.Index];
                }
            }

            // With no place or transition terms the result is the provider's zero.
            return reward;
        }
    }
}
