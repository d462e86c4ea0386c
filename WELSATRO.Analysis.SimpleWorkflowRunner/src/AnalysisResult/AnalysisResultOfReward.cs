/*
 * An AnalysisResult that also carries the reward configuration name, set by the constructor, plus
 * a sensitivity name and settable flags for accumulated and sensitivity results.
 */
namespace WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult
{
    public class AnalysisResultOfReward<T> : AnalysisResult<T>
    {
        public AnalysisResultOfReward(string configName, string resultName, T resultValue, string valueString)
            : base(resultName, resultValue, valueString)
        {
            this.ConfigName = configName;
        }

        public string ConfigName { get; set; }

        public bool Accumulated { get; set; }

        public string Sensitivity { get; set; }

        public bool IsRewardSensitivity { get; set; }
    }
}
