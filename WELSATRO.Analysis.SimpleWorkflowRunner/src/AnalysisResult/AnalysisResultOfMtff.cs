/*
 * An AnalysisResult with settable fields for a failure mode and a sensitivity variable, plus three
 * flags classifying the value; the constructor only forwards to the base.
 */
namespace WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult
{
    public class AnalysisResultOfMtff<T> : AnalysisResult<T>
    {

        public string FailureMode { get; set; }

        public string SensitivityVariable { get; set; }

        public bool IsFailureProbability { get; set; }

        public bool IsFailureSensitivity { get; set; }

        public bool IsMtffSensitivity { get; set; }

        public AnalysisResultOfMtff(string resultName, T resultValue, string valueString)
           : base (resultName, resultValue, valueString)
        {
        }
    }
}
