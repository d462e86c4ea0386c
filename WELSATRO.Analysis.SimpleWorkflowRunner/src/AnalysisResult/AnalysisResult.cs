/*
 * Holds one named result. The constructor sets the name, the typed value and its display string,
 * and none of these get-only properties can be reassigned afterward.
 */
namespace WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult
{
    public class AnalysisResult<T> : IAnalysisResult
    {
        public string ResultName
        {
            get;
        }

        public T ResultValue
        {
            get;
        }

        public string ValueString
        {
            get;
        }

        public AnalysisResult(string resultName, T resultValue, string valueString)
        {
            this.ResultName = resultName;
            this.ResultValue = resultValue;
            this.ValueString = valueString;
        }
    }
}
