/*
 * Stores the settings of a symbolic steady-state analysis, namely the net, state space type,
 * rewards, evaluation policy and free parameters. It builds a new SymbolicSteadyStateWorkflow from
 * them on every MakeWorkflow call, together with the caller's progress reporter. The same
 * collection references are handed to every workflow it makes, because the factory does not copy
 * them.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.SimpleWorkflowRunner {
    using Common.Algorithm;

    using PetriNetBase;

    using PetriNet.SymbolicComputation;

    public class SymbolicSteadyStateWorkflowFactory : IWorkflowFactory {
        private readonly PetriNet _welsatroPetriNet;
        private readonly StateSpaceType _stateSpaceType;
        private readonly IEnumerable<string> _rewardsToCalculate;
        private readonly SymbolicEvaluationPolicy _policy;
        private readonly IEnumerable<string> _freeParameters;

        public SymbolicSteadyStateWorkflowFactory(PetriNet welsatroPetriNet, StateSpaceType stateSpaceType, IEnumerable<string> rewardsToCalculate,
                                                  SymbolicEvaluationPolicy policy, IEnumerable<string> freeParameters) {
            _welsatroPetriNet = welsatroPetriNet;
            _stateSpaceType = stateSpaceType;
            _rewardsToCalculate = rewardsToCalculate;
            _policy = policy;
            _freeParameters = freeParameters;
        }

        public string Name => "Symbolic reward evaluation workflow";

        /// <summary>
        /// IntervalAnalysisWorkflow calls this once per grid point when the inner workflow is not
        /// reentrant, so each call must produce an independent instance.
        /// </summary>
        public IWorkflow MakeWorkflow(IProgressReporter progressReporter) {
            return new SymbolicSteadyStateWorkflow(_welsatroPetriNet, _stateSpaceType, _rewardsToCalculate,
                                                   progressReporter, _policy, _freeParameters);
        }
    }
}
