/*
 * Runs the high-precision symbolic steady-state analysis on an explicitly explored state space.
 * The net is converted with the parameter values as EFloat, the reachable markings are explored,
 * and the generator and state rewards are built by the static helpers of the double-precision
 * symbolic workflow. The steady-state vector from SolveSteadyState feeds each state reward, which
 * is stored in RewardExpressions and AnalysisResults before the complex rewards are calculated.
 */
using System;
using System.Linq;
using System.Threading;
using WELSATRO.Analysis.Common;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.PetriNet.HighPrecision;
using WELSATRO.Analysis.PetriNet.StateSpace;
using WELSATRO.Analysis.PetriNet.SymbolicComputation;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using PeterO.Numbers;
using ZetaModelChecker.TemporalLogics.Arithmetic;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace WELSATRO.Analysis.SimpleWorkflowRunner
{
    public partial class HighPrecisionSymbolicSteadyStateWorkflow
    {
        /// <summary>
        /// The same analysis on the explicit state space, built and summed as the double workflow
        /// does. CTL reward components can't be evaluated there and event rewards are skipped.
        /// </summary>
        private void CalculateFromExplicitStateSpace(CancellationToken token)
        {
            // Takes the current sensitivity configuration's values, or the collection's defaults
            // when none is set, and turns each double into an EFloat under the same key.
            var variableValues =
                (this.welsatroPetriNet.CurrentSensitivityConfiguration == null
                    ? this.welsatroPetriNet.SensitivityNetParameterCollection.GetDefaultValues()
                    : this.welsatroPetriNet.CurrentSensitivityConfiguration.GetValues())
                    .ToDictionary(
                        kv => kv.Key,
                        kv => EFloat.FromDouble(kv.Value));

            // The converter gets the shared precision context and the full value map, free
            // parameters included.
            var netConverter =
                new HighPrecisionPetriToolNetConverterAlgorithm
                {
                    PrecisionContext = Precision.Context,
                    ProgressReporter = this.progressReporter.GetNew("Net Converter"),
                    CancellationToken = token,
                    InputNet = this.welsatroPetriNet,
                    VariableValues = variableValues
                };

            netConverter.Execute();

            var petriNet = netConverter.OutputNet;

            var placeInfo = new NamedElementsDictionary(petriNet.Places.Select(p => p.Id).ToArray());

            var transitionInfo = new NamedElementsDictionary(petriNet.Transitions.Select(t => t.Id).ToArray());

            // Free parameters are left out of the value map handed to the rate provider, so that
            // provider gets no numbers for them.
            var transitionRateProvider =
                new SymbolicTransitionRateProvider(
                    petriNet,
                    Precision.Context,
                    variableValues
                        .Where(kv => !this.freeParameters.Contains(kv.Key))
                        .ToDictionary(
                            kv => kv.Key,
                            kv => kv.Value));

            var stateSpaceAlgorithm =
                new StateSpaceExplorationAlgorithm
                {
                    PetriNet = petriNet,
                    ProgressReporter = progressReporter.GetNew("Explicit State Space"),
                    CancellationToken = token
                };

            stateSpaceAlgorithm.Execute();

            var stateSpace = stateSpaceAlgorithm.ModelStateSpace;
            // Runs before the generator and reward sums, which both iterate StatesById.
            stateSpace.FillStatesById();

            // The generator is composed with double constants, although the rewards below use
            // high-precision constants.
            var symbolicGenerator = SymbolicSteadyStateWorkflow.ComposeExplicitGenerator(stateSpace, transitionRateProvider, ConstantProvider.Double);

            // Folds constant subexpressions at the shared precision context; it is passed to the
            // solver and the complex rewards and, under the final-reduction policy, applied to
            // each state reward.
            Func<Expression, Expression> reduceExpression =
                (Expression expr) =>
                    EvaluateHighPrecisionConstantExpressionsVisitor
                        .ReduceHighPrecisionExpression(
                            expr, Precision.Context);

            // The returned vector is indexed by state index and read by ExplicitStateReward for
            // each state's probability.
            var inputVector = SolveSteadyState(symbolicGenerator, reduceExpression, token);

            foreach (var stateRewardConfiguration in this.stateBasedRewardConfigurations)
            {
                var result = SymbolicSteadyStateWorkflow.ExplicitStateReward(stateRewardConfiguration, stateSpace, inputVector, placeInfo, transitionInfo, transitionRateProvider, ConstantProvider.HighPrecision);

                // Below FinalReduction the reward is stored as ExplicitStateReward built it,
                // without folding.
                if (policy >= SymbolicEvaluationPolicy.FinalReduction)
                {
                    result = reduceExpression(result);
                }

                this.RewardExpressions.Add(stateRewardConfiguration.ConfigurationName, result);

                this.AnalysisResults.Add(
                    new AnalysisResultOfReward<Expression>(
                        stateRewardConfiguration.ConfigurationName,
                        stateRewardConfiguration.ConfigurationName,
                        result,
                        result.ToString()));
            }

            // Event rewards are not computed here; the warning is the only trace of them, and it
            // is sent once, whatever their number.
            if (this.eventBasedRewardConfigurations.Count > 0)
            {
                this.progressReporter.ReportMessage(ReportMessageLevel.Warning, "Event rewards can't be evaluated on an explicit state space and are skipped");
            }

            // Runs after the loop, so the state-reward entries added to RewardExpressions above
            // are already in place.
            CalculateComplexRewards(reduceExpression, token);
        }
    }
}
