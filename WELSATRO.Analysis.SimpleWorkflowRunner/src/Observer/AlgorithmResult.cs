/*
 * Outcomes passed to IWorkflowObserver.AlgorithmFinished, which defaults to Done.
 */
namespace WELSATRO.Analysis.SimpleWorkflowRunner.Observer
{
    public enum AlgorithmResult
    {
        Done,
        Canceled,
        Failed
    }
}
