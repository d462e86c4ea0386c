/*
 * Evaluates a configured arithmetic reward expression to one number. The reward names from both
 * input dictionaries are declared as "Rewards" variables, and the keys of the optional
 * VariableValues are declared as "Sensitivity" variables. The expression is parsed with the
 * default function builders plus a reward extension built from the two reward dictionaries. It is
 * then reduced to a double using the sensitivity values.
 */
namespace WELSATRO.Analysis.PetriNet.Rewards
{
    using System;
    using System.Collections.Generic;
    using Common.Algorithm;
    using Common.Algorithm.Metadata;
    using ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions;
    using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
    using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

    public class ComplexRewardCalculationAlgorithm : AbstractAlgorithm
    {
        /// <summary>
        /// Gets or sets the instantaneous reward values.
        /// </summary>
        [Input]
        public IDictionary<string, double> InstantaneousRewardValues { get; set; }

        /// <summary>
        /// Gets or sets the accumulated reward values.
        /// </summary>
        [Input]
        public IDictionary<string, double> AccumulatedRewardValues { get; set; }

        /// <summary>
        /// Gets or sets the expression reward configuration.
        /// </summary>
        [Input]
        public RewardBasedRewardConfiguration RewardConfiguration { get; set; }

        /// <summary>
        /// Gets or sets the variable values. 
        /// </summary>
        [Input, Optional]
        public Dictionary<string, double> VariableValues { get; set; }

        /// <summary>
        /// Gets or sets the complex reward.
        /// </summary>
        [Output]
        public double Reward { get; private set; }

        protected override void DoExecute()
        {
            // Reward is cleared before anything can throw, so a cancelled or failed run does not
            // leave a value from an earlier execution.
            this.Reward = 0.0;
            this.CancellationToken.ThrowIfCancellationRequested();
            this.ProgressReporter.ReportMessage(
                ReportMessageLevel.Info, "Calculating complex reward: {0}", this.RewardConfiguration.ConfigurationName);

            // The union declares each name once, even when it appears in both the instantaneous
            // and the accumulated dictionaries.
            var rewardNames = new HashSet<string>(this.InstantaneousRewardValues.Keys);
            rewardNames.UnionWith(this.AccumulatedRewardValues.Keys);

            // When VariableValues is null, the "Sensitivity" group is declared with an empty name
            // set instead.
            var variableBuilders = new IVariableBuilder[]
            {
                new SimpleVariableBuilder("Rewards", rewardNames),
                new SimpleVariableBuilder(
                    "Sensitivity", 
                    this.VariableValues == null ? new HashSet<string>() : new HashSet<string>(this.VariableValues.Keys))
            };

            // The array is one slot longer than the defaults. For example, with 5 default
            // builders, indices 0–4 receive the copies and index 5 receives the reward extension.
            var functionBuilders = new IFunctionBuilder[ArithmeticParser.DefaultFunctionBuilders.GetLength(0) + 1];
            ArithmeticParser.DefaultFunctionBuilders.CopyTo(functionBuilders, 0);
            functionBuilders[ArithmeticParser.DefaultFunctionBuilders.GetLength(0)] =
                new RewardExpressionArithmeticExtensions(
                    this.InstantaneousRewardValues, this.AccumulatedRewardValues, true);

            Expression expression = ArithmeticParser.Parse(
                this.RewardConfiguration.RewardExpression, 
                functionBuilders,
                variableBuilders,
                false);

            // An empty int dictionary is passed, and null sensitivity values become an empty
            // dictionary, so evaluation never receives a null map.
            this.Reward = EvaluateConstantExpressionsVisitor.ReduceExpressionToDouble(
                new Dictionary<string, int>(), this.VariableValues ?? new Dictionary<string, double>(), expression);
        }
    }
}
