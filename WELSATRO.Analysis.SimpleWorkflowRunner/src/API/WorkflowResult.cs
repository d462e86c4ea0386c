/*
 * Carries the results and error message that RewardWorkflow copies from its AnalysisWorkflow after
 * a run.
 */
using System.Collections.Generic;

using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.Observer;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.API
{
    public class WorkflowResult
    {
        public List<IAnalysisResult> AnalysisResults { get; set; }

        public string ErrorMessage { get; set; }
    }
}
