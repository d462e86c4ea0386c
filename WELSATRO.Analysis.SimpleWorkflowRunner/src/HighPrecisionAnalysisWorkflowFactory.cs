/*
 * Builds high-precision analysis workflows for one Petri net. The constructor stores the net, a
 * cloned analysis configuration, the reward configuration lists, the sensitivity map, and the
 * precision and rounding settings. Each MakeWorkflow call passes all of these, plus the caller's
 * progress reporter, into a new HighPrecisionAnalysisWorkflow. The lists and map are stored as
 * references, so every workflow from one factory sees the same collection objects and any later
 * changes the caller makes to them. Name reports the configuration's settings name or a fixed
 * fallback.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.PetriNet.Rewards;
using PeterO.Numbers;
using PetriNetBase;
using System.Collections.Generic;

namespace WELSATRO.Analysis.SimpleWorkflowRunner
{
    public class HighPrecisionAnalysisWorkflowFactory : IWorkflowFactory
    {
        private readonly PetriNetBase.PetriNet welsatroPetriNet;
        private readonly IAnalysisConfiguration analysisConfiguration;
        private readonly List<StateBasedRewardConfiguration> instantaneousStateBasedRewardConfigurations;
        private readonly List<StateBasedRewardConfiguration> accumulatedStateBasedRewardConfigurations;
        private readonly List<EventBasedRewardConfiguration> instantaneousEventBasedRewardConfigurations;
        private readonly List<EventBasedRewardConfiguration> accumulatedEventBasedRewardConfigurations;
        private readonly List<RewardBasedRewardConfiguration> rewardBasedRewardConfigurations;
        private readonly Dictionary<string, HashSet<string>> sensitivitiesForRewards;

        /// <summary>
        /// Forwarded unchanged to each workflow; it defaults to false when the caller omits it.
        /// </summary>
        private readonly bool rethrowExceptions;

        /// <summary>
        /// Precision and rounding mode are forwarded unchanged to every workflow this factory
        /// makes.
        /// </summary>
        private readonly int precision;
        private readonly ERounding rounding;
        /// <summary>
        /// May be null; MakeWorkflow then supplies a default profiler per workflow.
        /// </summary>
        private readonly IMemoryProfiler memoryProfiler;


        public HighPrecisionAnalysisWorkflowFactory(
            PetriNetBase.PetriNet welsatroPetriNet,
            IAnalysisConfiguration analysisConfiguration,
            List<StateBasedRewardConfiguration> instantaneousStateBasedRewardConfigurations,
            List<StateBasedRewardConfiguration> accumulatedStateBasedRewardConfigurations,
            List<EventBasedRewardConfiguration> instantaneousEventBasedRewardConfigurations,
            List<EventBasedRewardConfiguration> accumulatedEventBasedRewardConfigurations,
            List<RewardBasedRewardConfiguration> rewardBasedRewardConfigurations,
            Dictionary<string, HashSet<string>> sensitivitiesForRewards,
            int precision,
            ERounding rounding,
            bool rethrowExceptions = false,
            IMemoryProfiler memoryProfiler = null
            )
        {
            this.welsatroPetriNet = welsatroPetriNet;
            // A null configuration fails here with a NullReferenceException. The sensitivity
            // override below is applied to the clone rather than to the argument.
            this.analysisConfiguration = analysisConfiguration.Clone();
            // Every workflow from this factory uses symbolic differential sensitivity, whatever
            // algorithm the passed configuration named.
            this.analysisConfiguration.SensitivityAlgorithm = SensitivityAlgorithm.SymbolicDifferential;

            this.instantaneousStateBasedRewardConfigurations = instantaneousStateBasedRewardConfigurations;
            this.accumulatedStateBasedRewardConfigurations = accumulatedStateBasedRewardConfigurations;

            this.instantaneousEventBasedRewardConfigurations = instantaneousEventBasedRewardConfigurations;
            this.accumulatedEventBasedRewardConfigurations = accumulatedEventBasedRewardConfigurations;

            this.rewardBasedRewardConfigurations = rewardBasedRewardConfigurations;

            this.sensitivitiesForRewards = sensitivitiesForRewards;

            this.precision = precision;
            this.rounding = rounding;

            this.rethrowExceptions = rethrowExceptions;

            this.memoryProfiler = memoryProfiler;
        }

        public string Name
        {
            get
            {
                string result = this.analysisConfiguration.SettingsName;
                // A null or empty settings name, such as "", falls through to the fixed name "High
                // Precision Analysis".
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }
                else
                {
                    return "High Precision Analysis";
                }
            }
        }
        /// <summary>
        /// Builds a new workflow on each call; only the progress reporter differs between calls.
        /// </summary>
        public IWorkflow MakeWorkflow(IProgressReporter progressReporter)
        {
            return new HighPrecisionAnalysisWorkflow(
                this.welsatroPetriNet,
                this.analysisConfiguration,
                this.instantaneousStateBasedRewardConfigurations,
                this.accumulatedStateBasedRewardConfigurations,
                this.instantaneousEventBasedRewardConfigurations,
                this.accumulatedEventBasedRewardConfigurations,
                this.rewardBasedRewardConfigurations,
                this.sensitivitiesForRewards,
                this.precision,
                this.rounding,
                progressReporter,
                this.memoryProfiler ?? new GcBasedMemoryProfiler(progressReporter),
                rethrowExceptions: this.rethrowExceptions);
        }

    }
}
