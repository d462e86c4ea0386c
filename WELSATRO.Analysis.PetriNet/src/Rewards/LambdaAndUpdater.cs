/*
 * Pairs a function from integer and double parameter arrays to a double with the updater supplying
 * them.
 */
using System;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;

namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public class LambdaAndUpdater
    {
        public Func<int[],double[], double> LambdaFunction { get; set; }
        public IMarkingExpressionParameterUpdater ParameterUpdater { get; set; }
    }
}
