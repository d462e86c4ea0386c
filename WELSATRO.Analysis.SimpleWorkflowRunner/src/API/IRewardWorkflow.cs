/*
 * Declares four ways to request a reward calculation, each returning a WorkflowResult. The model
 * comes from a file name, from PNML text with a model name, or from an already built PetriNet.
 * Every overload takes the reward options to evaluate and the analysis configuration, plus a
 * timeout in milliseconds that defaults to 0. The first two overloads also take a logging target,
 * a logging level and a benchmark flag. The PetriNet overload and the second file-name overload
 * take an optional progress reporter and workflow observer instead.
 */
using System.Collections.Generic;

using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.Observer;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.API
{
    public interface IRewardWorkflow
    {

        WorkflowResult CalculateRewards(string fileName,
                                        List<RewardOptions> rewardOptions,
                                        IAnalysisConfiguration configuration,
                                        long timeoutInMilliseconds = default,
                                        LoggingMethod loggingMethod = LoggingMethod.None,
                                        ReportMessageLevel loggingLevel = ReportMessageLevel.Info,
                                        bool benchmark = false);

        WorkflowResult CalculateRewards(string pnmlContent,
                                        string modelName,
                                        List<RewardOptions> rewardOptions,
                                        IAnalysisConfiguration configuration,
                                        long timeoutInMilliseconds = default,
                                        LoggingMethod loggingMethod = LoggingMethod.None,
                                        ReportMessageLevel loggingLevel = ReportMessageLevel.Info,
                                        bool benchmark = false);

        /// <summary>
        /// In RewardWorkflow this overload treats a timeout of 0 as no timeout and substitutes a
        /// NullProgressReporter when progressReporter is null.
        /// </summary>
        WorkflowResult CalculateRewards(PetriNetBase.PetriNet net,
                                        List<RewardOptions> rewardOptions,          
                                        IAnalysisConfiguration configuration,
                                        long timeoutInMilliseconds = default,
                                        IProgressReporter progressReporter = null,
                                        IWorkflowObserver observer = null);

        WorkflowResult CalculateRewards(string fileName,
                                        List<RewardOptions> rewardOptions,
                                        IAnalysisConfiguration configuration,
                                        long timeoutInMilliseconds = default,
                                        IProgressReporter progressReporter = null,
                                        IWorkflowObserver observer = null);

    }

    public enum LoggingMethod
    {
        None,
        Console,
        File
    }
}
