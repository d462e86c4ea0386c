/*
 * Collects per-transition high-precision rates from an already converted net, indexed both by
 * transition id and by position in petriNet.Transitions. With no sensitivity variable the
 * transitions' evaluated rates are used; given a variable name, each transition's stored
 * sensitivity rate for that variable is used instead. A transition is relevant only when its
 * chosen value is nonzero, so under a sensitivity variable any transition whose stored rate for it
 * is zero drops out.
 */
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using PeterO.Numbers;
using PetriNetBase;

namespace WELSATRO.Analysis.PetriNet.HighPrecision {
  public class HighPrecisionTransitionRateProvider : BaseTransitionRateProvider<EFloat> {
    public HighPrecisionTransitionRateProvider(IPetriNet petriNet, string sensitivityVariable = null) {
      int numTransitions = petriNet.Transitions.Count;
      NumberOfTransitions = numTransitions;
      transitionRatesById = new System.Collections.Generic.Dictionary<string, EFloat>(numTransitions);
      transitionRatesByIndex = new EFloat[numTransitions];
      for(int i=0; i<numTransitions; i++) {
        ITransition t = petriNet.Transitions[i];
        EFloat rate = sensitivityVariable==null?t.HighPrecisionRateOrWeight:t.HighPrecisionSensitivityParameterRates[sensitivityVariable];
        transitionRatesByIndex[i] = rate;
        // Add throws on a duplicate transition id; index i keeps the order of
        // petriNet.Transitions.
        transitionRatesById.Add(t.Id, rate);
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
