/*
 * Holds the settings for a high-precision MTFF analysis and turns them into a new
 * HighPrecisionMtffWorkflow each time MakeWorkflow is called. The net, failure modes, algorithm
 * type, precision, rounding and sensitivity list are passed through unchanged, so workflows from
 * one factory share the same net and lists.
 */
using WELSATRO.Analysis.Common.Algorithm;
using PeterO.Numbers;
using PetriNetBase;
using System.Collections.Generic;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.Mtff
{
    public class HighPrecisionMtffWorkflowFactory : IWorkflowFactory
    {
        private readonly PetriNetBase.PetriNet welsatroPetriNet;
        private readonly IList<string> failureModes;
        private readonly AlgorithmType algorithmType;
        private readonly int precision;
        private readonly ERounding rounding;
        private readonly IList<string> sensitivity;

        public string Name
        {
            get
            {
                return "High Precision MTFF";
            }
        }

        public HighPrecisionMtffWorkflowFactory(PetriNetBase.PetriNet welsatroPetriNet, IList<string> failureModes, AlgorithmType algorithmType, int precision, ERounding rounding, IList<string> sensitivity = null)
        {
            this.welsatroPetriNet = welsatroPetriNet;
            this.failureModes = failureModes;
            this.algorithmType = algorithmType;
            this.precision = precision;
            this.rounding = rounding;
            // A null sensitivity list becomes an empty list, so the workflow never receives null
            // for it.
            this.sensitivity = sensitivity ?? new List<string>();
        }

        public IWorkflow MakeWorkflow(IProgressReporter progressReporter)
        {
            // The workflow constructor takes sensitivity before precision and rounding, unlike
            // this factory's constructor.
            return new HighPrecisionMtffWorkflow(progressReporter, welsatroPetriNet, failureModes, algorithmType, sensitivity, precision, rounding);
        }
    }
}
