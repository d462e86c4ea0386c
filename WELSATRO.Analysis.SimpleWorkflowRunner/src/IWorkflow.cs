using System;
using System.Collections.Generic;
using System.Threading;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.Observer;

namespace WELSATRO.Analysis.SimpleWorkflowRunner
{
    /// <summary>
    /// Root interface for workflows. 
    /// </summary>
    public interface IWorkflow
    {
        /// <summary>
        /// Run a workflow.
        /// </summary>
        /// <param name="token">Token for user-initiated workflow termination.</param>
        void Run(CancellationToken token);

        /// <summary>
        /// Indicates whether the workflow is running or not.
        /// </summary>
        bool IsRunning { get; }

        /// <summary>
        /// Workflow finished successfully?
        /// </summary>
        bool IsSuccessful { get; }

        /// <summary>
        /// Error message if workflow has failed, empty string otherwise.
        /// </summary>
        string ErrorMessage { get; }        

        /// <summary>
        /// Measured completion time in milliseconds.
        /// </summary>
        Int64 CompletionTimeInMilliseconds { get; }

        // Optional hook for the observer pattern.
        IWorkflowObserver WorkflowObserver { get; set; }

        // Analysis results
        List<IAnalysisResult> AnalysisResults { get; }
    }
}
