/*
 * Holds the settings for a symbolic MTFF analysis at a chosen precision and rounding, and builds a
 * new HighPrecisionSymbolicMtffWorkflow from them on each MakeWorkflow call. The free-parameter
 * sequence is stored as given; each workflow copies it into its own set. Each constructed workflow
 * also reassigns the shared static precision context, so calling MakeWorkflow changes that
 * context.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.PetriNet.SymbolicComputation;
using PeterO.Numbers;
using PetriNetBase;
using System.Collections.Generic;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.Mtff
{
    public class HighPrecisionSymbolicMtffWorkflowFactory : IWorkflowFactory
    {
        private readonly PetriNetBase.PetriNet welsatroPetriNet;
        private readonly IList<string> failureModes;
        private readonly SymbolicEvaluationPolicy policy;
        private readonly IEnumerable<string> freeParameters;
        private readonly int precision;
        private readonly ERounding rounding;

        public HighPrecisionSymbolicMtffWorkflowFactory(PetriNetBase.PetriNet welsatroPetriNet, IList<string> failureModes, SymbolicEvaluationPolicy policy, IEnumerable<string> freeParameters, int precision, ERounding rounding)
        {
            this.welsatroPetriNet = welsatroPetriNet;
            this.failureModes = failureModes;
            this.policy = policy;
            this.freeParameters = freeParameters;
            this.precision = precision;
            this.rounding = rounding;
        }

        public string Name
        {
            get { return "Symbolic MTFF"; }
        }

        public IWorkflow MakeWorkflow(IProgressReporter progressReporter)
        {
            // The same net and failure-mode list are passed to every workflow made here.
            return new HighPrecisionSymbolicMtffWorkflow(progressReporter, welsatroPetriNet, failureModes, policy, freeParameters, precision, rounding);
        }
    }
}
