namespace WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult
{
    /// <summary>
    /// Interface for classes that can be used to print results to the command line in a predefined format.
    /// </summary>
    public interface IAnalysisResult
    {
        /// <summary>
        /// Name under which the result is printed on the command line.
        /// </summary>
        string ResultName { get; }
        /// <summary>
        /// Value already rendered as text, so the printer needs no knowledge of its type.
        /// </summary>
        string ValueString { get; }
    }
}
