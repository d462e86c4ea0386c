/*
 * Groups a decision diagram graph and root with a compiled reward function and derivative
 * functions keyed by name; the derivative dictionary starts empty and has no public setter.
 */
using System.Collections.Generic;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;

namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public class MddAndExpressionPair
    {
        public MddAndExpressionPair()
        {
            FunctionsForDerivates = new Dictionary<string,LambdaAndUpdater>();
        }
        
        public MDDGraph MddGraph { get; set; }
        public DDNode<MDDEdge> MddRoot { get; set; }
        public LambdaAndUpdater BasicFunction { get; set; }
        public Dictionary<string,LambdaAndUpdater> FunctionsForDerivates { get; private set; }
    }
}
