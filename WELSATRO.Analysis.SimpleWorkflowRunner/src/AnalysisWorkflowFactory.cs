/*
 * Builds analysis workflows that all run on the Petri net, reward configurations and sensitivity
 * map given at construction. The constructor takes a private copy of the configuration and forces
 * its sensitivity algorithm. Each MakeWorkflow call then hands the stored inputs, together with
 * that call's progress reporter, to a new AnalysisWorkflow.
 */
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.PetriNet.Rewards;
using PetriNetBase;

namespace WELSATRO.Analysis.SimpleWorkflowRunner {
	public class AnalysisWorkflowFactory : IWorkflowFactory {
		private readonly PetriNetBase.PetriNet welsatroPetriNet;
		private readonly IAnalysisConfiguration analysisConfiguration;
		private readonly List<StateBasedRewardConfiguration> instantaneousStateBasedRewardConfigurations;
		private readonly List<StateBasedRewardConfiguration> accumulatedStateBasedRewardConfigurations;
		private readonly List<EventBasedRewardConfiguration> instantaneousEventBasedRewardConfigurations;
		private readonly List<EventBasedRewardConfiguration> accumulatedEventBasedRewardConfigurations;
		private readonly List<RewardBasedRewardConfiguration> rewardBasedRewardConfigurations;
		private readonly Dictionary<string, HashSet<string>> sensitivitiesForRewards;
		private readonly bool rethrowExceptions;
		private readonly IMemoryProfiler memoryProfiler;

		public AnalysisWorkflowFactory(PetriNetBase.PetriNet welsatroPetriNet, IAnalysisConfiguration analysisConfiguration,
			List<StateBasedRewardConfiguration> instantaneousStateBasedRewardConfigurations,
			List<StateBasedRewardConfiguration> accumulatedStateBasedRewardConfigurations,
			List<EventBasedRewardConfiguration> instantaneousEventBasedRewardConfigurations,
			List<EventBasedRewardConfiguration> accumulatedEventBasedRewardConfigurations,
			List<RewardBasedRewardConfiguration> rewardBasedRewardConfigurations,
			Dictionary<string, HashSet<string>> sensitivitiesForRewards,
			bool rethrowExceptions = false,
			IMemoryProfiler memoryProfiler = null) {
			this.welsatroPetriNet = welsatroPetriNet;
			// Cloning keeps the override below from changing the caller's configuration, and a
			// null configuration throws NullReferenceException here. Whatever SensitivityAlgorithm
			// the caller set is replaced, so workflows from this factory get SymbolicDifferential.
			this.analysisConfiguration = analysisConfiguration.Clone();
			this.analysisConfiguration.SensitivityAlgorithm = SensitivityAlgorithm.SymbolicDifferential;
			// The reward lists and the sensitivity map are kept by reference, so the caller's
			// later changes reach every workflow made afterwards.
			this.instantaneousStateBasedRewardConfigurations = instantaneousStateBasedRewardConfigurations;
			this.accumulatedStateBasedRewardConfigurations = accumulatedStateBasedRewardConfigurations;
			this.instantaneousEventBasedRewardConfigurations = instantaneousEventBasedRewardConfigurations;
			this.accumulatedEventBasedRewardConfigurations = accumulatedEventBasedRewardConfigurations;
			this.rewardBasedRewardConfigurations = rewardBasedRewardConfigurations;
			this.sensitivitiesForRewards = sensitivitiesForRewards;
			this.rethrowExceptions = rethrowExceptions;
			this.memoryProfiler = memoryProfiler;
		}

		public string Name {
			get {
				string name = analysisConfiguration.SettingsName;
				return string.IsNullOrEmpty(name) ? "Analysis" : name;
			}
		}

		/// <summary>
		/// Every call builds a new workflow, but all of them share the one configuration copy and
		/// the reward collections. If no profiler was given to the constructor, each workflow gets
		/// its own GcBasedMemoryProfiler, bound to this call's progress reporter.
		/// </summary>
		public IWorkflow MakeWorkflow(IProgressReporter progressReporter) {
			return new AnalysisWorkflow(welsatroPetriNet, analysisConfiguration,
				instantaneousStateBasedRewardConfigurations, accumulatedStateBasedRewardConfigurations,
				instantaneousEventBasedRewardConfigurations, accumulatedEventBasedRewardConfigurations,
				rewardBasedRewardConfigurations, sensitivitiesForRewards,
				progressReporter, memoryProfiler ?? new GcBasedMemoryProfiler(progressReporter), rethrowExceptions);
		}
	}
}
