using WELSATRO.Analysis.Common.Algorithm;

namespace WELSATRO.Analysis.SimpleWorkflowRunner
{
    /// <summary>
    /// Interface for factory classes capable of creating new workflow instances.
    /// </summary>
    public interface IWorkflowFactory
    {
        /// <summary>
        /// Descriptive name of the workflow.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Create a new instance of a workflow.
        /// </summary>
        /// <param name="progressReporter">Optional progress reporting class.</param>
        /// <returns>A newly created instance of a workflow.</returns>
        IWorkflow MakeWorkflow(IProgressReporter progressReporter);
    }
}
