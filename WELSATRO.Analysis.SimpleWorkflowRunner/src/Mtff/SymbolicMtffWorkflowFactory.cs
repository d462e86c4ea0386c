/*
 * Holds the net, failure modes, evaluation policy and free parameters for a symbolic MTFF
 * analysis, and returns a new SymbolicMtffWorkflow on each MakeWorkflow call. Unlike the
 * high-precision factories, it takes no precision or rounding settings.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.PetriNet.SymbolicComputation;
using PetriNetBase;
using System.Collections.Generic;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.Mtff
{
    public class SymbolicMtffWorkflowFactory : IWorkflowFactory
    {
        private readonly PetriNetBase.PetriNet welsatroPetriNet;
        private readonly IList<string> failureModes;
        private readonly SymbolicEvaluationPolicy policy;
        private readonly IEnumerable<string> freeParameters;

        public SymbolicMtffWorkflowFactory(PetriNetBase.PetriNet welsatroPetriNet, IList<string> failureModes, SymbolicEvaluationPolicy policy, IEnumerable<string> freeParameters)
        {
            this.welsatroPetriNet = welsatroPetriNet;
            this.failureModes = failureModes;
            this.policy = policy;
            this.freeParameters = freeParameters;
        }

        public string Name
        {
            get { return "Symbolic MTFF"; }
        }

        public IWorkflow MakeWorkflow(IProgressReporter progressReporter)
        {
            // Each call gives the workflow the same stored references along with the caller's
            // progress reporter.
            return new SymbolicMtffWorkflow(progressReporter, welsatroPetriNet, failureModes, policy, freeParameters);
        }
    }
}
