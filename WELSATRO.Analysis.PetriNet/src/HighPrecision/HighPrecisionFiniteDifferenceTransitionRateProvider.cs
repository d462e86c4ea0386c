/*
 * Computes each transition's rate with one sensitivity parameter shifted by h, giving
 * high-precision rates at the shifted point of a finite difference. Parameter values come from the
 * net's current sensitivity configuration, or from the parameter defaults when none is set. Each
 * transition's rate expression is parsed with the parameter names as variables and reduced to an
 * EFloat. Rates are stored both by transition id and by position in GetTransitions(), and a
 * transition counts as relevant exactly when its rate is nonzero.
 */
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using PeterO.Numbers;
using PetriNetBase;
using PetriNetBase.Sensitivity;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace WELSATRO.Analysis.PetriNet.HighPrecision {
  public class HighPrecisionFiniteDifferenceTransitionRateProvider : BaseTransitionRateProvider<EFloat> {
    public HighPrecisionFiniteDifferenceTransitionRateProvider(PetriNetBase.PetriNet petriNet, string sensitivity, EFloat h, EContext precisionContext) {
      List<Transition> transitions = petriNet.GetTransitions();
      int transitionsCount = transitions.Count;
      NumberOfTransitions = transitionsCount;
      transitionRatesById = new Dictionary <string, EFloat>(transitionsCount);
      transitionRatesByIndex = new EFloat[transitionsCount];

      IVariableBuilder[] variableBuilders = {
        new SimpleVariableBuilder("Sensitivity", petriNet.SensitivityNetParameterCollection.Select((p) => p.Name))
      };

      SensitivityConfiguration sensitivityConfiguration = petriNet.CurrentSensitivityConfiguration;
      // Both sources are widened with EFloat.FromDouble, so parameter values carry only double
      // precision even though later arithmetic runs under precisionContext.
      Dictionary<string, EFloat> values = sensitivityConfiguration?.GetValues().ToDictionary(kv => kv.Key, kv => EFloat.FromDouble(kv.Value)) ?? petriNet.SensitivityNetParameterCollection.GetDefaultValues().ToDictionary(kv => kv.Key, kv => EFloat.FromDouble(kv.Value));
      // sensitivity must already be a key of values, otherwise the indexer throws; a parameter at
      // 2 with h = 0.001 is evaluated at 2.001 for every transition.
      values[sensitivity] += h;
            
      for(int i=0; i < transitions.Count; i++) {
        Transition transition = transitions[i];
        // The parameter names are registered as variables through variableBuilders, so a rate such
        // as 2*k parses with k as a variable rather than failing.
        Expression rateExpression = HighPrecisionArithmeticParser.HighPrecisionParse(transition.Distrib.Copy().RateLinearCombination, ArithmeticParser.DefaultFunctionBuilders, variableBuilders);
        EFloat rate = EvaluateHighPrecisionConstantExpressionsVisitor.ReduceExpressionToHighPrecision(new Dictionary <string, EInteger>(), values, rateExpression, precisionContext);
        
        // Add throws on a duplicate transition id; index i follows the order returned by
        // GetTransitions(), which the index-based lookup relies on.
        transitionRatesById.Add(transition.Id, rate);
        transitionRatesByIndex[i] = rate;
      }
    }
	
    public override bool IsTransitionRelevant(string transitionId) {
      return !transitionRatesById[transitionId].IsZero;
    }

    public override bool IsTransitionRelevant(int transitionIndex) {
      return !transitionRatesByIndex[transitionIndex].IsZero;
    }
  }
}
