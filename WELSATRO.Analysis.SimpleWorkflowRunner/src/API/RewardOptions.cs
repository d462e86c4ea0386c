/*
 * Settings for a reward computation: a configuration name, flags for instantaneous and accumulated
 * reward, and a set of sensitivity variable names.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.API
{
    public class RewardOptions
    {
        public RewardOptions()
        {
            // Starts as an empty set rather than null, so callers can add names without creating
            // the set first.
            SensitivityVariables = new HashSet<string>();
        }
        public string ConfigurationName { get; set; }
        public bool Instantaneous { get; set; }
        public bool Accumulated { get; set; }
        public HashSet<string> SensitivityVariables { get; set; }
    }
}
