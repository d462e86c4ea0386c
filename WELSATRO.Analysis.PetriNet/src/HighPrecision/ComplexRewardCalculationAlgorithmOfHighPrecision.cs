/*
 * Evaluates one configured reward expression to a single EFloat under the given precision context.
 * The expression may use the names of the instantaneous and accumulated reward values as variables
 * of the Rewards group and the keys of the optional VariableValues as the Sensitivity group. It
 * may call the default arithmetic functions plus a reward function builder that is given both
 * reward dictionaries. Parsing and evaluation both happen within one DoExecute call.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.PetriNet.StateSpace;
using System;
using System.Collections.Generic;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using PeterO.Numbers;

namespace WELSATRO.Analysis.PetriNet.HighPrecision
{
    public class ComplexRewardCalculationAlgorithmOfHighPrecision : AbstractAlgorithm
    {
        [Input]
        public EContext PrecisionContext { get; set; }

        [Input]
        public IDictionary<string, EFloat> InstantaneousRewardValues { get; set; }

        [Input]
        public IDictionary<string, EFloat> AccumulatedRewardValues { get; set; }

        [Input]
        public RewardBasedRewardConfiguration RewardConfiguration { get; set; }

        [Input, Optional]
        public Dictionary<string, EFloat> VariableValues { get; set; }

        [Output]
        public EFloat Reward { get; private set; }

        protected override void DoExecute()
        {
            // Reward is reset first, so a cancellation or parse failure leaves zero rather than a
            // result from an earlier run.
            Reward = EFloat.Zero;
            CancellationToken.ThrowIfCancellationRequested();
            ProgressReporter.ReportMessage(ReportMessageLevel.Info,
                "Calculating complex reward: {0}",
                RewardConfiguration.ConfigurationName);

            // A reward name present in both dictionaries is listed only once.
            var relevantRewards = new HashSet<string>(InstantaneousRewardValues.Keys);
            relevantRewards.UnionWith(AccumulatedRewardValues.Keys);

            // Without VariableValues the Sensitivity group is empty, so any such name in the
            // expression has no variable behind it.
            IVariableBuilder[] variableBuilders = new IVariableBuilder[]
            {
                new SimpleVariableBuilder("Rewards", relevantRewards),
                new SimpleVariableBuilder("Sensitivity", VariableValues == null ?
                    new HashSet<string>() :
                    new HashSet<string>(VariableValues.Keys))
            };

            // One slot more than the defaults, so the reward function builder can follow them at
            // the last index.
            ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions.IFunctionBuilder[] functionBuilders =
                new ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions.IFunctionBuilder[ArithmeticParser.DefaultFunctionBuilders.Length + 1];

            ArithmeticParser.DefaultFunctionBuilders.CopyTo(functionBuilders, 0);

            functionBuilders[ArithmeticParser.DefaultFunctionBuilders.Length] =
                new RewardExpressionArithmeticExtensionsOfHighPrecision(InstantaneousRewardValues, AccumulatedRewardValues, true);

            Expression expr = HighPrecisionArithmeticParser.HighPrecisionParse(
                RewardConfiguration.RewardExpression,
                functionBuilders,
                variableBuilders,
                false);

            // No integer variables are supplied, and a missing VariableValues is replaced by an
            // empty dictionary so the evaluator never receives null.
            Reward = EvaluateHighPrecisionConstantExpressionsVisitor.ReduceExpressionToHighPrecision(
                new Dictionary<string, EInteger>(),
                VariableValues ?? new Dictionary<string, EFloat>(), expr, PrecisionContext);
            return;
        }
    }
}
