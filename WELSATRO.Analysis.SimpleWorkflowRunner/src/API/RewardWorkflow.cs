/*
 * Runs a reward analysis on an in-memory Petri net. The reward options are first matched by name
 * against the net's state, event and complex reward configurations, then sorted into five lists
 * plus a map of sensitivity variables. These go to an AnalysisWorkflow, which runs under a
 * cancellation token that may carry a timeout. After the run, the workflow's results and error
 * message are copied into a WorkflowResult. The lists and the map are created fresh on each call
 * and filled only by AssembleRewardCollection, so calls share no state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.PetriNet.Pnml;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.Observer;

using PetriNetBase;
using PetriNetBase.Reward;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.API
{
    public partial class RewardWorkflow : IRewardWorkflow
    {
        /// <summary>
        /// Fills the caller's lists and map in place and returns nothing. Each option is looked up
        /// by ConfigurationName in all three collections of the net, taking the first match in
        /// each. A name present in several collections adds to each of them, and a name found
        /// nowhere is skipped without error. For example, under transient analysis an option naming
        /// a state configuration with Instantaneous and Accumulated both true lands in both state
        /// lists, but records no sensitivities.
        /// </summary>
        private static void AssembleRewardCollection(PetriNetBase.PetriNet net,
                                                     List<RewardOptions> rewardOptions,
                                                     IAnalysisConfiguration configuration,
                                                     List<StateBasedRewardConfiguration> instantaneousStateBasedRewardConfigurations,
                                                     List<StateBasedRewardConfiguration> accumulatedStateBasedRewardConfigurations,
                                                     List<EventBasedRewardConfiguration> instantaneousEventBasedRewardConfigurations,
                                                     List<EventBasedRewardConfiguration> accumulatedEventBasedRewardConfigurations,
                                                     List<RewardBasedRewardConfiguration> rewardBasedRewardConfigurations,
                                                     Dictionary<string, HashSet<string>> sensitivitiesForRewards)
        {
            foreach (var rewardOption in rewardOptions)
            {
                var stateBasedRewardConfiguration = net.StateRewardConfigurationCollection.FirstOrDefault(r => r.ConfigurationName == rewardOption.ConfigurationName);
                if (stateBasedRewardConfiguration != null)
                {
                    if (rewardOption.Instantaneous)
                    {
                        instantaneousStateBasedRewardConfigurations.Add(stateBasedRewardConfiguration.Map());
                        // Sensitivity variables are recorded only for instantaneous rewards under
                        // steady-state analysis; accumulated rewards never get an entry.
                        if (rewardOption.SensitivityVariables.Count > 0 && configuration.AnalysisType == AnalysisType.SteadyState)
                        {
                            if (!sensitivitiesForRewards.ContainsKey(rewardOption.ConfigurationName))
                            {
                                sensitivitiesForRewards.Add(rewardOption.ConfigurationName, new HashSet<string>());
                            }
                            // Keyed by configuration name and merged with UnionWith, so repeated
                            // names, or a name matched as both a state and an event reward, share
                            // one deduplicated variable set.
                            sensitivitiesForRewards[rewardOption.ConfigurationName].UnionWith(rewardOption.SensitivityVariables);
                        }
                    }
                    if (rewardOption.Accumulated)
                    {
                        // Map is called again here rather than reusing the instantaneous result,
                        // so a configuration requested both ways is mapped once per list.
                        accumulatedStateBasedRewardConfigurations.Add(stateBasedRewardConfiguration.Map());
                    }
                }

                var eventBasedRewardConfiguration = net.EventRewardConfigurationCollection.FirstOrDefault(r => r.ConfigurationName == rewardOption.ConfigurationName);
                if (eventBasedRewardConfiguration != null)
                {
                    if (rewardOption.Instantaneous)
                    {
                        instantaneousEventBasedRewardConfigurations.Add(eventBasedRewardConfiguration.Map());
                        if (rewardOption.SensitivityVariables.Count > 0 && configuration.AnalysisType == AnalysisType.SteadyState)
                        {
                            if (!sensitivitiesForRewards.ContainsKey(rewardOption.ConfigurationName))
                            {
                                sensitivitiesForRewards.Add(rewardOption.ConfigurationName, new HashSet<string>());
                            }
                            sensitivitiesForRewards[rewardOption.ConfigurationName].UnionWith(rewardOption.SensitivityVariables);
                        }
                    }
                    if (rewardOption.Accumulated)
                    {
                        accumulatedEventBasedRewardConfigurations.Add(eventBasedRewardConfiguration.Map());
                    }
                }

                var rewardComplexConfiguration = net.ComplexRewardConfigurationCollection.FirstOrDefault(r => r.ConfigurationName == rewardOption.ConfigurationName);
                if (rewardComplexConfiguration != null)
                {
                    // Complex rewards are added whenever the name matches, whatever the
                    // Instantaneous and Accumulated flags say, and they never get sensitivity
                    // entries.
                    rewardBasedRewardConfigurations.Add(rewardComplexConfiguration.Map());
                }
            }
        }

        public WorkflowResult CalculateRewards(PetriNetBase.PetriNet net,
                                               List<RewardOptions> rewardOptions,
                                               IAnalysisConfiguration configuration,
                                               long timeoutInMilliseconds = default,
                                               IProgressReporter progressReporter = null,
                                               IWorkflowObserver observer = null)
        {
            // parse reward configurations
            var instantaneousStateBasedRewardConfigurations = new List<StateBasedRewardConfiguration>();
            var accumulatedStateBasedRewardConfigurations = new List<StateBasedRewardConfiguration>();
            var instantaneousEventBasedRewardConfigurations = new List<EventBasedRewardConfiguration>();
            var accumulatedEventBasedRewardConfigurations = new List<EventBasedRewardConfiguration>();
            var rewardBasedRewardConfigurations = new List<RewardBasedRewardConfiguration>();
            var sensitivitiesForRewards = new Dictionary<string, HashSet<string>>();
            AssembleRewardCollection(net, rewardOptions, configuration, instantaneousStateBasedRewardConfigurations, accumulatedStateBasedRewardConfigurations, instantaneousEventBasedRewardConfigurations, accumulatedEventBasedRewardConfigurations, rewardBasedRewardConfigurations, sensitivitiesForRewards);

            // Declared outside the using block so its results can still be read after the
            // cancellation source is disposed.
            AnalysisWorkflow workflow = null;
            // A timeout of 0, the default, creates a source with no timer. Any other value is
            // narrowed to int and schedules cancellation after that many milliseconds. Here -1
            // means infinite, and other negative values make the constructor throw.
            using (CancellationTokenSource source = timeoutInMilliseconds == default ? (new CancellationTokenSource()) : (new CancellationTokenSource((int)timeoutInMilliseconds)))
            {
                // A null progressReporter is replaced by a NullProgressReporter named "Analysis",
                // so this call always hands the workflow a reporter; the observer may stay null.
                workflow = new AnalysisWorkflow(net, 
                                                                               configuration,
                                                                               instantaneousStateBasedRewardConfigurations,
                                                                               accumulatedStateBasedRewardConfigurations,
                                                                               instantaneousEventBasedRewardConfigurations,
                                                                               accumulatedEventBasedRewardConfigurations,
                                                                               rewardBasedRewardConfigurations,
                                                                               sensitivitiesForRewards,
                                                                               progressReporter ?? new NullProgressReporter("Analysis"),
                                                                               null,
                                                                               false);
                // Set before Run so the observer is attached for the whole run.
                workflow.WorkflowObserver = observer;
                workflow.Run(source.Token);
            }

            // AnalysisResults and ErrorMessage are passed on exactly as the workflow exposes them.
            return new WorkflowResult()
            {
                AnalysisResults = workflow.AnalysisResults,
                ErrorMessage = workflow.ErrorMessage
            };
        }
    }
}
