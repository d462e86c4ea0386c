namespace WELSATRO.Analysis.SimpleWorkflowRunner.Observer
{
    /// <summary>
    /// Indicates the type of an event. 
    /// </summary>
    public enum AlgorithmEvent
    {
        /// <summary>
        /// Marks either the start or the end of an algorithm run.
        /// </summary>
        Started,
        Finished
    }
}
