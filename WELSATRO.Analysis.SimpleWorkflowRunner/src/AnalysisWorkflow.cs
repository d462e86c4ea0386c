/*
 * Runs one stochastic analysis of a Petri net from start to finish. It converts the input net,
 * explores an explicit or symbolic state space, composes a generator matrix and solves for a
 * steady-state or transient probability vector. It then evaluates state, event and complex rewards
 * and optional parameter sensitivities, and collects them into AnalysisResults. Run walks these
 * stages in a fixed order and can stop after any stage that WorkflowTermination names; each stage
 * is built by an Initialize* helper that reads fields left by earlier stages, such as token,
 * generatorMatrix and the state-space objects, so call order matters. ExecuteAlgorithm wraps every
 * stage so the optional observer learns how it ended. Finite-difference sensitivities run two
 * child workflows that receive this instance's state-space objects through their fields and
 * rebuild only the generator with a shifted parameter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.Markovian.Decomposition;
using WELSATRO.Analysis.Markovian.Sensitivity;
using WELSATRO.Analysis.Markovian.Steadystate;
using WELSATRO.Analysis.Markovian.Transient;
using WELSATRO.Analysis.PetriNet;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.MacroStates;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.PetriNet.StateSpace;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.Observer;
using ReportMessageLevel = WELSATRO.Analysis.Common.Algorithm.ReportMessageLevel;
using ZetaModelChecker.DecisionDiagrams.MDD;
using ZetaModelChecker.DecisionDiagrams.DD;

namespace WELSATRO.Analysis.SimpleWorkflowRunner
{
	/// <summary>
	/// Keeps every intermediate product of a run in fields so later stages, and the
	/// finite-difference child workflows, can reuse them. Init clears these fields at the start of
	/// each main run, so one instance can be run more than once.
	/// </summary>
	public class AnalysisWorkflow : IWorkflow
	{
		/// <summary>
		/// Internal net produced by PetriToolNetConverterAlgorithm from welsatroPetriNet. It feeds
		/// explicit exploration, the rate providers and the CTL cache builders. Child workflows
		/// receive the parent's instance instead of converting again.
		/// </summary>
		private WELSATRO.Analysis.Common.PetriNet.IPetriNet petriNet;

		/// <summary>
		/// Input net as passed to the constructor. Symbolic exploration, CTL evaluation, the
		/// finite-difference rate provider and the child workflows read this net rather than the
		/// converted one.
		/// </summary>
		private readonly PetriNetBase.PetriNet welsatroPetriNet;

		private readonly IAnalysisConfiguration analysisConfiguration;
		private readonly IProgressReporter progressReporter;
		private readonly IMemoryProfiler memoryProfiler;

		/// <summary>
		/// When true, exceptions caught in Run and in the per-parameter sensitivity loops are
		/// recorded and then thrown again to the caller. When false they are only reported, and
		/// show up through IsSuccessful and ErrorMessage. Child workflows inherit the parent's
		/// setting.
		/// </summary>
		private readonly bool rethrowExceptions;

		private readonly Stopwatch stopwatch;
		/// <summary>
		/// Wraps the same stopwatch and is handed to the observer at WorkflowStarted, so observers
		/// can read elapsed time without controlling the watch.
		/// </summary>
		private readonly ReadOnlyStopWatch readOnlyStopWatch;

		/// <summary>
		/// The five reward lists are stored by reference as given. The finite-difference branch
		/// builds filtered lists of its own for the child workflows.
		/// </summary>
		private readonly List<StateBasedRewardConfiguration> instantaneousStateBasedRewardConfigurations;
		private readonly List<StateBasedRewardConfiguration> accumulatedStateBasedRewardConfigurations;
		private readonly List<EventBasedRewardConfiguration> instantaneousEventBasedRewardConfigurations;
		private readonly List<EventBasedRewardConfiguration> accumulatedEventBasedRewardConfigurations;
		private readonly List<RewardBasedRewardConfiguration> rewardBasedRewardConfigurations;

		/// <summary>
		/// Maps a reward name to the set of parameter names whose sensitivity is wanted for that
		/// reward. rewardsForSensitivities is the inverse map, built in the constructor.
		/// </summary>
		private readonly Dictionary<string, HashSet<string>> sensitivitiesForRewards;
		private readonly Dictionary<string, HashSet<string>> rewardsForSensitivities;

		/// <summary>
		/// Set to true only on the child workflows created for finite differences. It makes Run
		/// skip Init, net conversion, state-space exploration and CTL cache building, so the fields
		/// the parent set through the object initializer survive.
		/// </summary>
		private bool finiteDifferenceWorkflow;

		/// <summary>
		/// Signed step for a finite-difference child: the backward child gets minus GridSize and
		/// the forward child plus GridSize. Run adds it to the parameter value and passes it to
		/// FiniteDifferenceTransitionRateProvider.
		/// </summary>
		private double gridSize;

		/// <summary>
		/// Name of the parameter that a finite-difference child shifts by gridSize.
		/// </summary>
		private string variable;

		/// <summary>
		/// Place partitions returned by the net converter. Null means the net is treated as a
		/// single component, which changes how localMarkings is built after explicit exploration.
		/// </summary>
		private Partitions<IPlace> partitions;

		/// <summary>
		/// Stored by Run before any stage is created; every Initialize* helper copies it into the
		/// algorithm it builds, so cancellation reaches all stages.
		/// </summary>
		private CancellationToken token;

		/// <summary>
		/// Incidence matrix from explicit exploration, consumed by the explicit reward calculation.
		/// </summary>
		private IncidenceMatrix incidenceMatrix;

		/// <summary>
		/// Gives rates at the current parameter values in a main run. In a child run it is a
		/// FiniteDifferenceTransitionRateProvider for the shifted parameter.
		/// </summary>
		private ITransitionRateProvider<double> transitionRateProvider;

		/// <summary>
		/// One provider per parameter key of rewardsForSensitivities, built from the converted net
		/// for that parameter. These providers feed the derived generator and the reward
		/// derivatives. Child runs get an empty dictionary.
		/// </summary>
		private Dictionary<string, ITransitionRateProvider<double>> derivateRateProviders;

		/// <summary>
		/// Creates the per-run buffer provider and the per-parameter sensitivity providers, and is
		/// handed to most solvers for their scratch buffers.
		/// </summary>
		private readonly DisposingBufferProviderFactory globalBufferProviderFactory;

		/// <summary>
		/// Place ids in the converted net's order, used by reward calculation and symbolic local
		/// markings to map ids to indices.
		/// </summary>
		private INamedElements placeInfo;

		/// <summary>
		/// Transition ids in the converted net's order, used by the reward calculators to map ids
		/// to indices.
		/// </summary>
		private INamedElements transitionInfo;

		/// <summary>
		/// Copy of the keys of sensitivitiesForRewards, which are reward names. Init gives each of
		/// them an empty derivative dictionary in RewardDerivates.
		/// </summary>
		private readonly HashSet<string> sensitivityVariables;

		/// <summary>
		/// Generator of the current run. A sensitivity pass composes a separate derived matrix and
		/// does not replace this one.
		/// </summary>
		private IMatrix<double> generatorMatrix;
		/// <summary>
		/// Set by the steady-state or transient solver. It stays null when the analysis stage skips
		/// the calculation.
		/// </summary>
		private IVector<double> probabilityVector;
		/// <summary>
		/// Set only for transient analysis with accumulated state-based rewards.
		/// </summary>
		private IVector<double> accumulatedProbabilityVector;

		/// <summary>
		/// Both properties return the fields as they stand; they are null after Init until their
		/// stage has run.
		/// </summary>
		public IMatrix<double> GeneratorMatrix { get { return generatorMatrix; } }
		public IVector<double> ProbabilityVector { get { return probabilityVector; } }

		/// <summary>
		/// Only one of these two is filled in a run, depending on StateSpaceType. The other stays
		/// null from Init.
		/// </summary>
		private StateSpaceExplorationAlgorithm explicitStateSpaceAlgorithm;
		private SymbolicStateSpaceExplorationAlgorithm symbolicStateSpaceAlgorithm;


		/// <summary>
		/// Converted MDD and its root, set while a symbolic generator is composed. The CTL
		/// evaluator targets this graph, so it must exist before the expression caches are built.
		/// </summary>
		private MDDGraph zetaMddGraph;
		private DDNode<MDDEdge> zetaMddRoot;

		/// <summary>
		/// One local-marking view per component. Explicit mode builds them from component state
		/// spaces, or from the whole model when there are no partitions. Symbolic mode builds them
		/// from KM groups.
		/// </summary>
		private ILocalMarking[] localMarkings;
		private ISymbolicStateSpace symbolicStateSpace;

		/// <summary>
		/// Iterator over explicit states for the explicit reward calculation. Its kind depends on
		/// GeneratorType, and it is set while an explicit generator is composed in a main run.
		/// </summary>
		private IExplicitStateSpaceIterator explicitStateSpaceIterator;


		/// <summary>
		/// Filled once per main symbolic run by the CTL expression stage, and reused by every state
		/// and event reward calculation, including those of child runs.
		/// </summary>
		private StateMddAndExpressionCache stateMddAndExpressionCache;
		private EventMddAndExpressionCache eventMddAndExpressionCache;

		/// <summary>
		/// Result of the explicit macro-state search. The explicit Block-Kronecker composer reads
		/// its mappings, indexer and reachability.
		/// </summary>
		private MacroStateSearchAlgorithm macroSearchAlgorithm;

		/// <summary>
		/// EDD builders for the sparse and the block symbolic paths. The composers take their
		/// StateSpace from these builders.
		/// </summary>
		private LexicographicIndexMapEddBuilder toEddSparse;
		private LexicographicIndexMapEddBuilder toEddBlock;

		/// <summary>
		/// Finds macro states in the converted MDD for the symbolic Block-Kronecker path. Its
		/// LocalMacroStates are reused by the composer.
		/// </summary>
		private MddMacroStateFinder macroStateFinder;

		/// <summary>
		/// Stores the configuration and builds lookups only; no analysis runs until Run. Init is
		/// not called here, so RewardDerivates has no per-reward entries before the first main Run.
		/// </summary>
		public AnalysisWorkflow(PetriNetBase.PetriNet welsatroPetriNet, IAnalysisConfiguration analysisConfiguration, List<StateBasedRewardConfiguration> instantaneousStateBasedRewardConfigurations, List<StateBasedRewardConfiguration> accumulatedStateBasedRewardConfigurations, List<EventBasedRewardConfiguration> instantaneousEventBasedRewardConfigurations, List<EventBasedRewardConfiguration> accumulatedEventBasedRewardConfigurations, List<RewardBasedRewardConfiguration> rewardBasedRewardConfigurations, Dictionary<string, HashSet<string>> sensitivitiesForRewards, IProgressReporter progressReporter, IMemoryProfiler memoryProfiler, bool rethrowExceptions = false)
		{
			this.welsatroPetriNet = welsatroPetriNet;
			this.analysisConfiguration = analysisConfiguration;

			this.instantaneousStateBasedRewardConfigurations = instantaneousStateBasedRewardConfigurations;
			this.accumulatedStateBasedRewardConfigurations = accumulatedStateBasedRewardConfigurations;
			this.instantaneousEventBasedRewardConfigurations = instantaneousEventBasedRewardConfigurations;
			this.accumulatedEventBasedRewardConfigurations = accumulatedEventBasedRewardConfigurations;
			this.rewardBasedRewardConfigurations = rewardBasedRewardConfigurations;

			this.sensitivitiesForRewards = sensitivitiesForRewards;

			// Inverts sensitivitiesForRewards so the sensitivity stages can loop once per
			// parameter over the rewards that asked for it.
			rewardsForSensitivities = new Dictionary<string, HashSet<string>>();

			foreach (KeyValuePair<string, HashSet<string>> kv in sensitivitiesForRewards)
			{
				foreach (string p in kv.Value)
				{
					if (!rewardsForSensitivities.ContainsKey(p))
					{
						rewardsForSensitivities.Add(p, new HashSet<string>());
					}

					// Example: {R1: {a, b}, R2: {a}} becomes {a: {R1, R2}, b: {R1}}. HashSet.Add
					// ignores a reward name that appears twice.
					rewardsForSensitivities[p].Add(kv.Key);
				}
			}

			this.progressReporter = progressReporter;
			this.memoryProfiler = memoryProfiler;
			this.rethrowExceptions = rethrowExceptions;

			stopwatch = new Stopwatch();
			readOnlyStopWatch = new ReadOnlyStopWatch(stopwatch);

			TimeData = new ProgressData();
			MemoryData = new ProgressData();

			// Resets Precision.Context, which is static and therefore shared with every other
			// instance in the process.
			global::WELSATRO.Analysis.Common.Precision.Context = null;
			globalBufferProviderFactory = new DisposingBufferProviderFactory();

			sensitivityVariables = new HashSet<string>(sensitivitiesForRewards.Keys);

			InstantaneousRewards = new Dictionary<string, double>();
			AccumulatedRewards = new Dictionary<string, double>();

			ComplexRewards = new Dictionary<string, double>();

			ParameterSensitivities = new Dictionary<string, Dictionary<string, double>>();

			RewardDerivates = new Dictionary<string, Dictionary<string, double>>();
		}

		/// <summary>
		/// Volatile so that a thread polling IsRunning sees the value Run writes on another thread.
		/// </summary>
		private volatile bool isRunning;

		public bool IsRunning
		{
			get { return isRunning; }
			private set { isRunning = value; }
		}

		/// <summary>
		/// Set to true only by ReportCompletion, and to false by both catch blocks in Run.
		/// </summary>
		public bool IsSuccessful { get; private set; }

		/// <summary>
		/// Holds "CANCELED" after a cancellation, or the exception message after a failure. A
		/// successful run does not clear it.
		/// </summary>
		public string ErrorMessage { get; private set; }

		public long CompletionTimeInMilliseconds { get; private set; }

		public IWorkflowObserver WorkflowObserver { get; set; }

		/// <summary>
		/// Built only when Run reaches the result-collection stage. Init does not reset it, so a
		/// run that stops early leaves the previous list in place.
		/// </summary>
		public List<IAnalysisResult> AnalysisResults { get; private set; }

		/// <summary>
		/// Init sets it to -1. Explicit mode later takes the model's state count, and symbolic mode
		/// takes SolutionCount of the MDD root.
		/// </summary>
		public long NumberOfStates { get; private set; }

		public Dictionary<string, double> InstantaneousRewards { get; private set; }

		public Dictionary<string, double> AccumulatedRewards { get; private set; }

		public Dictionary<string, double> ComplexRewards { get; private set; }

		/// <summary>
		/// Maps reward name, then parameter name, to the partial derivative of the reward at the
		/// current probability vector. It is filled while instantaneous rewards are calculated in a
		/// main run and later added to the sensitivity-vector part.
		/// </summary>
		private Dictionary<string, Dictionary<string, double>> RewardDerivates { get; set; }

		public Dictionary<string, Dictionary<string, double>> ParameterSensitivities { get; private set; }


		public ProgressData TimeData { get; set; }
		public ProgressData MemoryData { get; set; }

		/// <summary>
		/// Parameter values for this run. They are passed to the converter, the CTL cache builders
		/// and the complex reward calculation.
		/// </summary>
		private Dictionary<string, double> variableValues;

		/// <summary>
		/// Clears every stage product and result so a reused instance starts fresh. Run skips Init
		/// in finite-difference children, because their fields are preset by the parent.
		/// </summary>
		private void Init()
		{
			// ReSharper disable ExceptionNotDocumented
			generatorMatrix = null;
			probabilityVector = null;
			accumulatedProbabilityVector = null;
			petriNet = null;
			variableValues = null;
			partitions = null;
			placeInfo = null;
			transitionInfo = null;
			explicitStateSpaceAlgorithm = null;
			incidenceMatrix = null;
			NumberOfStates = -1;
			localMarkings = null;
			explicitStateSpaceIterator = null;
			macroSearchAlgorithm = null;
			symbolicStateSpaceAlgorithm = null;
			zetaMddGraph = null;
			zetaMddRoot = null;
			toEddSparse = null;
			macroStateFinder = null;
			toEddBlock = null;
			symbolicStateSpace = null;
			stateMddAndExpressionCache = null;
			eventMddAndExpressionCache = null;
			InstantaneousRewards.Clear();
			AccumulatedRewards.Clear();
			ComplexRewards.Clear();
			ParameterSensitivities.Clear();
			RewardDerivates.Clear();

			// Every reward that requests sensitivities gets an empty inner dictionary, because the
			// reward calculators index RewardDerivates by reward name without checking the key
			// first.
			foreach (string var in sensitivityVariables)
			{
				RewardDerivates.Add(var, new Dictionary<string, double>());
			}
			// ReSharper restore ExceptionNotDocumented
		}

		/// <summary>
		/// Dumps memory only in a main run with WorkflowTermination.RunWhole and an active
		/// profiler. It first logs the elapsed milliseconds.
		/// </summary>
		private void Dump(string label)
		{
			if (analysisConfiguration.WorkflowTermination != WorkflowTermination.RunWhole || finiteDifferenceWorkflow)
			{
				return;
			}

			if (!memoryProfiler.IsActive)
			{
				return;
			}

			// ReSharper disable ExceptionNotDocumented
			progressReporter.ReportMessage(ReportMessageLevel.Info, "Memory dump at {0}", stopwatch.ElapsedMilliseconds);
			// ReSharper restore ExceptionNotDocumented
			memoryProfiler.DumpMemory(label);
		}

		/// <summary>
		/// Forwards a named checkpoint such as "BeforeGenerator" or "End" to the observer, if one
		/// is attached.
		/// </summary>
		private void NotifyObserver(string label)
		{
			// ReSharper disable ExceptionNotDocumented
			if (WorkflowObserver != null)
			{
				WorkflowObserver.PointOfInterestReached(label);
			}
			// ReSharper restore ExceptionNotDocumented
		}

		/// <summary>
		/// Runs one stage and reports Done, Canceled or Failed to the observer before letting any
		/// exception continue upward.
		/// </summary>
		private void ExecuteAlgorithm(IAlgorithm algorithm)
		{
			// ReSharper disable ExceptionNotDocumented
			if (WorkflowObserver != null)
			{
				// The algorithm's progress reporter name labels the stage for the observer; a null
				// reporter gives a null name.
				WorkflowObserver.AlgorithmStarted(algorithm.ProgressReporter == null ? null : algorithm.ProgressReporter.Name);
			}
			// ReSharper restore ExceptionNotDocumented

			try
			{
				algorithm.Execute();

				// ReSharper disable ExceptionNotDocumented
				if (WorkflowObserver != null)
				{
					WorkflowObserver.AlgorithmFinished(algorithm.ProgressReporter == null ? null : algorithm.ProgressReporter.Name, AlgorithmResult.Done);
				}
				// ReSharper restore ExceptionNotDocumented
			}
			catch (OperationCanceledException e)
			{
				// ReSharper disable ExceptionNotDocumented
				if (WorkflowObserver != null)
				{
					// OperationCanceledException is caught before Exception so a cancellation is
					// reported as Canceled rather than Failed. ExceptionDispatchInfo throws the
					// same exception again with its original stack trace.
					WorkflowObserver.AlgorithmFinished(algorithm.ProgressReporter == null ? null : algorithm.ProgressReporter.Name, AlgorithmResult.Canceled);
				}
				// ReSharper restore ExceptionNotDocumented

				ExceptionDispatchInfo.Capture(e).Throw();
			}
			catch (Exception e)
			{
				// ReSharper disable ExceptionNotDocumented
				if (WorkflowObserver != null)
				{
					WorkflowObserver.AlgorithmFinished(algorithm.ProgressReporter == null ? null : algorithm.ProgressReporter.Name, AlgorithmResult.Failed);
				}
				// ReSharper restore ExceptionNotDocumented

				ExceptionDispatchInfo.Capture(e).Throw();
			}
		}

		/// <summary>
		/// Uses dispose = true, so the buffer provider made for this run is disposed when Run
		/// exits.
		/// </summary>
		public void Run(CancellationToken cancellationToken)
		{
			Run(cancellationToken, true);
		}

		/// <summary>
		/// Records the outcome in IsRunning, IsSuccessful, ErrorMessage and
		/// CompletionTimeInMilliseconds on success, cancellation and failure. Early returns after a
		/// termination stage still pass through the finally block, where dispose decides whether
		/// the buffer provider is disposed.
		/// </summary>
		public void Run(CancellationToken cancellationToken, bool dispose)
		{
			try
			{
				IsRunning = true;

				// ReSharper disable ExceptionNotDocumented
				if (WorkflowObserver != null)
				{
					WorkflowObserver.WorkflowStarted(this, readOnlyStopWatch);
				}
				// ReSharper restore ExceptionNotDocumented

				if (!finiteDifferenceWorkflow)
				{
					// Children skip Init, otherwise it would wipe the state-space fields the
					// parent copied into them.
					Init();
				}

				// Must be stored before any stage is built, because every Initialize* helper reads
				// this field.
				token = cancellationToken;

				// ReSharper disable ExceptionNotDocumented
				progressReporter.Start();

				if (!string.IsNullOrWhiteSpace(analysisConfiguration.SettingsName))
				{
					progressReporter.ReportMessage(ReportMessageLevel.Info, "Current configuration: '{0}'...", analysisConfiguration.SettingsName);
				}

				progressReporter.ReportMessage(ReportMessageLevel.Info);
				// ReSharper restore ExceptionNotDocumented

				stopwatch.Start();

				// Values come from the active sensitivity configuration when there is one,
				// otherwise from the defaults. A child then shifts its own variable in this
				// dictionary.
				variableValues = welsatroPetriNet.CurrentSensitivityConfiguration == null
					? welsatroPetriNet.SensitivityNetParameterCollection.GetDefaultValues()
					: welsatroPetriNet.CurrentSensitivityConfiguration.GetValues();

				IBufferProvider bufferProvider;

				if (!finiteDifferenceWorkflow)
				{
					// Converts the input net with the current parameter values and the configured
					// partitions. The output net and partitions feed every later explicit stage.
					PetriToolNetConverterAlgorithm toInternal = new PetriToolNetConverterAlgorithm
					{
						// ReSharper disable ExceptionNotDocumented
						ProgressReporter = progressReporter.GetNew("Net Converter"),
						// ReSharper restore ExceptionNotDocumented
						CancellationToken = token,
						InputNet = welsatroPetriNet,
						VariableValues = variableValues,
						InputPartitions = analysisConfiguration.Partitions
					};

					ExecuteAlgorithm(toInternal);

					// Place and transition lists are taken from the converted net, so their order
					// fixes the index mapping used later.
					petriNet = toInternal.OutputNet;
					partitions = toInternal.OutputPartitions;

					// ReSharper disable ExceptionNotDocumented

					placeInfo = new NamedElementsDictionary(petriNet.Places.Select(p => p.Id).ToArray());
					transitionInfo = new NamedElementsDictionary(petriNet.Transitions.Select(t => t.Id).ToArray());

					// ReSharper restore ExceptionNotDocumented

					transitionRateProvider = new TransitionRateProvider(petriNet);

					// One derivative provider per parameter that some reward requested. The same
					// converted net is used with the parameter name as the second argument.
					derivateRateProviders = rewardsForSensitivities.Keys.ToDictionary(k => k, v => (ITransitionRateProvider<double>)new TransitionRateProvider(petriNet, v));
				}
				else
				{
					// A child does not convert the net again. It gets rates for the shifted
					// parameter and has no derivative providers, so only reward values are
					// computed.
					transitionRateProvider = new FiniteDifferenceTransitionRateProvider(welsatroPetriNet, variable, gridSize);

					derivateRateProviders = new Dictionary<string, ITransitionRateProvider<double>>();

					// Example: with the parameter at 2.0 and GridSize 0.1, the backward child
					// evaluates at 1.9 and the forward child at 2.1.
					variableValues[variable] += gridSize;
				}

				TimeData.AfterNetConverting = stopwatch.ElapsedMilliseconds;
				MemoryData.AfterNetConverting = GC.GetTotalMemory(false);

				// All main-stage vectors and matrices come from this provider. It is created after
				// conversion, and the finally block disposes it when dispose is true.
				bufferProvider = globalBufferProviderFactory.Make();

				try
				{
					// Exploration runs with no operation configuration. The generator and analysis
					// stages below each switch OperationContext.Default to their configured type.
					SetOperationConfiguration(null);

					if (analysisConfiguration.StateSpaceType == StateSpaceType.Explicit)
					{
						if (!finiteDifferenceWorkflow)
						{
							NotifyObserver("BeforeStateSpace");

							// Explicit exploration runs only in main runs; children reuse the
							// parent's explicitStateSpaceAlgorithm.
							explicitStateSpaceAlgorithm = InitializeExplicitStateSpaceAlgorithm();
							ExecuteAlgorithm(explicitStateSpaceAlgorithm);

							// Each stage time is the elapsed time minus the value stored for the
							// previous stage. Example: 100 ms stored after conversion and 400 ms
							// elapsed here gives 300.
							TimeData.AfterStateSpaceExploration = stopwatch.ElapsedMilliseconds - TimeData.AfterNetConverting;
							MemoryData.AfterStateSpaceExploration = GC.GetTotalMemory(false);

							// Incidence matrix and state count are taken from the exploration
							// result for the explicit reward calculation and the observer.
							incidenceMatrix = explicitStateSpaceAlgorithm.IncidenceMatrix;
							NumberOfStates = explicitStateSpaceAlgorithm.ModelStateSpace.NumberOfStates;

							// ReSharper disable ExceptionNotDocumented
							if (WorkflowObserver != null)
							{
								WorkflowObserver.ModelStateSpaceExplored(NumberOfStates);
							}
							// ReSharper restore ExceptionNotDocumented

							if (partitions == null)
							{
								// Without partitions the whole model state space acts as the
								// single local marking.
								localMarkings = new ILocalMarking[] { new ExplicitLocalMarking(explicitStateSpaceAlgorithm.ModelStateSpace) };
							}
							else
							{
								// One ExplicitLocalMarking per component state space, in the order
								// of the ComponentStateSpaces array.
								localMarkings = Enumerable.Range(0, explicitStateSpaceAlgorithm.ComponentStateSpaces.GetLength(0)).Select(ind => explicitStateSpaceAlgorithm.ComponentStateSpaces[ind]).Select(css => new ExplicitLocalMarking(css)).ToArray();
							}
						}

						// This check also applies in child runs, which share the parent's
						// WorkflowTermination.
						if (analysisConfiguration.WorkflowTermination == WorkflowTermination.AfterStateSpace)
						{
							ReportCompletion();
							return;
						}

						SetOperationConfiguration(analysisConfiguration.GeneratorOperationConfigurationType);

						NotifyObserver("BeforeGenerator");

						// The main generator is composed with the current-value rates. In explicit
						// mode this step also sets explicitStateSpaceIterator, which the explicit
						// reward calculation needs.
						generatorMatrix = GetGeneratorMatrixFromExplicitStateSpace(bufferProvider, transitionRateProvider);

						TimeData.AfterGeneratorComposing = stopwatch.ElapsedMilliseconds - TimeData.AfterStateSpaceExploration;
						MemoryData.AfterGeneratorComposing = GC.GetTotalMemory(false);

						// ReSharper disable ExceptionNotDocumented
						if (WorkflowObserver != null)
						{
							WorkflowObserver.GeneratorMatrixAssembled(generatorMatrix);
						}
						// ReSharper restore ExceptionNotDocumented
					}
					else if (analysisConfiguration.StateSpaceType == StateSpaceType.Symbolic)
					{
						if (!finiteDifferenceWorkflow)
						{
							NotifyObserver("BeforeStateSpace");

							// Symbolic exploration reads the input net and configured partitions
							// directly rather than the converted net.
							symbolicStateSpaceAlgorithm = InitializeSymbolicStateSpaceExplorationAlgorithm();
							ExecuteAlgorithm(symbolicStateSpaceAlgorithm);

							TimeData.AfterStateSpaceExploration = stopwatch.ElapsedMilliseconds - TimeData.AfterNetConverting;
							MemoryData.AfterStateSpaceExploration = GC.GetTotalMemory(false);
						    // State count is the number of solutions below the MDD root.
						    NumberOfStates = symbolicStateSpaceAlgorithm.Mdd.Root.SolutionCount;

						    // ReSharper disable ExceptionNotDocumented
						    if (WorkflowObserver != null)
						    {
						        WorkflowObserver.ModelStateSpaceExplored(NumberOfStates);
						    }
						    // ReSharper restore ExceptionNotDocumented

						    localMarkings = Enumerable.Range(1, symbolicStateSpaceAlgorithm.KmGroups.GroupCount - 1)
						        .Select(ind => symbolicStateSpaceAlgorithm.KmGroups.GetGroup(ind))
						        .Select(km => new KmGroupLocalMarking(km, placeInfo)).ToArray();
						}

						if (analysisConfiguration.WorkflowTermination == WorkflowTermination.AfterStateSpace)
						{
							ReportCompletion();
							return;
						}

						SetOperationConfiguration(analysisConfiguration.GeneratorOperationConfigurationType);

						NotifyObserver("BeforeGenerator");

						// Also builds zetaMddGraph, the EDD state space and symbolicStateSpace in
						// main runs; the CTL caches and symbolic reward calculations depend on
						// these.
						generatorMatrix = GetGeneratorMatrixFromSymbolicStateSpace(bufferProvider, transitionRateProvider);

						TimeData.AfterGeneratorComposing = stopwatch.ElapsedMilliseconds - TimeData.AfterStateSpaceExploration;
						MemoryData.AfterGeneratorComposing = GC.GetTotalMemory(false);

						// ReSharper disable ExceptionNotDocumented
						if (WorkflowObserver != null)
						{
							WorkflowObserver.GeneratorMatrixAssembled(generatorMatrix);
						}
						// ReSharper restore ExceptionNotDocumented
					}
					else
					{
						// Raised inside the inner try, so the outer catch records it as a failure.
						throw new InvalidOperationException("Unknown state space analysis algorithm type: " + analysisConfiguration.StateSpaceType);
					}

					// Stops before any solver runs; the generator stays available through
					// GeneratorMatrix.
					if (analysisConfiguration.WorkflowTermination == WorkflowTermination.AfterGeneratorComposing)
					{
						ReportCompletion();
						return;
					}

					// computeInstantaneous is true when there are instantaneous state-based rewards;
					// it forces the probability vector to be computed even when termination would
					// skip it. computeAccumulated is true only for transient analysis with
					// accumulated state-based rewards, and it gates the accumulated vector and
					// accumulated rewards further down.
					bool computeInstantaneous = instantaneousStateBasedRewardConfigurations.Count > 0;
					bool computeAccumulated = analysisConfiguration.AnalysisType == AnalysisType.Transient && accumulatedStateBasedRewardConfigurations.Count > 0;

					// The solver stage runs under the analysis operation configuration, which may
					// differ from the one used for the generator.
					SetOperationConfiguration(analysisConfiguration.AnalysisOperationConfigurationType);

					if (analysisConfiguration.AnalysisType == null)
					{
						throw new InvalidOperationException("Stochastic analysis type is not specified");
					}

					if (analysisConfiguration.AnalysisType == AnalysisType.SteadyState)
					{
						// The vector is computed when instantaneous state rewards need it or when
						// the termination mode goes on past analysis. Otherwise probabilityVector
						// stays null and later steps that check for null skip it.
						if (computeInstantaneous || analysisConfiguration.WorkflowTermination == WorkflowTermination.AfterAnalysis || analysisConfiguration.WorkflowTermination == WorkflowTermination.RunWhole)
						{
							NotifyObserver("BeforeProbability");
							probabilityVector = GetProbabilityVectorForSteadyState(bufferProvider);
						}
						else
						{
							// ReSharper disable ExceptionNotDocumented
							progressReporter.ReportMessage(ReportMessageLevel.Info, "Skipping calculation of probability vector since it's not needed");
							// ReSharper restore ExceptionNotDocumented
						}
					}
					else if (analysisConfiguration.AnalysisType == AnalysisType.Transient)
					{
						// TransientTime is checked here, so later transient helpers may cast it to
						// double without a check.
						if (analysisConfiguration.TransientTime == null)
						{
							throw new InvalidOperationException("Transient analysis time interval is not specified");
						}

						if (computeInstantaneous || analysisConfiguration.WorkflowTermination == WorkflowTermination.AfterAnalysis || analysisConfiguration.WorkflowTermination == WorkflowTermination.RunWhole)
						{
							NotifyObserver("BeforeProbability");
							probabilityVector = GetProbabilityVectorForTransient(bufferProvider);
						}
						else
						{
							// ReSharper disable ExceptionNotDocumented
							progressReporter.ReportMessage(ReportMessageLevel.Info, "Skipping calculation of probability vector since it's not needed");
							// ReSharper restore ExceptionNotDocumented
						}
					}
					else
					{
						throw new InvalidOperationException("Unknown stochastic analysis type: " + analysisConfiguration.AnalysisType);
					}

					// Measured from the stored generator stage value, even when the solver was
					// skipped.
					TimeData.AfterProbabilityCalculation = stopwatch.ElapsedMilliseconds - TimeData.AfterGeneratorComposing;
					MemoryData.AfterProbabilityCalculation = GC.GetTotalMemory(false);

					if (probabilityVector != null)
					{
						// For a probability distribution the sum should be near 1; the value is
						// only logged.
						double sum = probabilityVector.Sum();

						// ReSharper disable ExceptionNotDocumented
						progressReporter.ReportMessage(ReportMessageLevel.Info, "Solution sum: " + sum);

						// Elements below minus the tolerance, or below minus Double.Epsilon when
						// no tolerance is set, raise a warning. Example: with Tolerance 1e-9,
						// -1e-8 warns and -1e-10 does not.
						if (probabilityVector.Any(p => p < -(double)(analysisConfiguration.Tolerance ?? Double.Epsilon)))
						{
							progressReporter.ReportMessage(ReportMessageLevel.Warning, "Negative element in probability vector");
						}
						// ReSharper restore ExceptionNotDocumented

						IVector<double> rightVector = bufferProvider.GetLeftCompatibleVector(generatorMatrix);

						// Computes the product of the probability vector and the generator into
						// rightVector. For steady state a near-zero l1-norm means the solution
						// satisfies the balance equations; for transient it is reported as is.
						generatorMatrix.MultiplyFromLeft(probabilityVector, rightVector);

						// ReSharper disable CompareOfFloatsByEqualityOperator
						double residualNorm = rightVector.L1Norm();
						// ReSharper restore CompareOfFloatsByEqualityOperator

						// ReSharper disable CompareOfFloatsByEqualityOperator
						// ReSharper disable ExceptionNotDocumented
						progressReporter.ReportMessage(ReportMessageLevel.Info, "Residual l1-norm: " + residualNorm);
						// ReSharper restore CompareOfFloatsByEqualityOperator

						progressReporter.ReportMessage(ReportMessageLevel.Info);

						// ReSharper restore ExceptionNotDocumented

						if (rightVector is IDisposable)
						{
							// Buffers that implement IDisposable are handed back to the provider
							// once the residual has been logged.
							bufferProvider.UngetObject(rightVector);
						}
					}

					// Rewards, sensitivities and results are skipped; ProbabilityVector still
					// holds the solution.
					if (analysisConfiguration.WorkflowTermination == WorkflowTermination.AfterAnalysis)
					{
						ReportCompletion();
						return;
					}

					// With no state or event reward configuration nothing further can be computed,
					// so complex rewards and sensitivities are only warned about and the run
					// completes.
					if (instantaneousStateBasedRewardConfigurations.Count == 0
					    && accumulatedStateBasedRewardConfigurations.Count == 0
					    && instantaneousEventBasedRewardConfigurations.Count == 0
					    && accumulatedEventBasedRewardConfigurations.Count == 0)
					{
						// ReSharper disable ExceptionNotDocumented
						progressReporter.ReportMessage(ReportMessageLevel.Warning, "There is no reward configuration to calculate");
						// ReSharper restore ExceptionNotDocumented

						if (rewardBasedRewardConfigurations.Count > 0)
						{
							// ReSharper disable ExceptionNotDocumented
							progressReporter.ReportMessage(ReportMessageLevel.Warning, "There are no reward configurations to calculate complex rewards from");
							// ReSharper restore ExceptionNotDocumented
						}

						if (sensitivitiesForRewards.Any(r => r.Value.Count > 0))
						{
							// ReSharper disable ExceptionNotDocumented
							progressReporter.ReportMessage(ReportMessageLevel.Warning, "There is no reward configuration to calculate sensitivities for");
							// ReSharper restore ExceptionNotDocumented
						}

						// ReSharper disable ExceptionNotDocumented
						progressReporter.ReportMessage(ReportMessageLevel.Info, "Disposing data structures...");
						// ReSharper restore ExceptionNotDocumented

						ReportCompletion();
						return;
					}

					// CTL MDDs and expressions are built once per main symbolic run; children
					// reuse the parent's caches.
					if (analysisConfiguration.StateSpaceType == StateSpaceType.Symbolic && !finiteDifferenceWorkflow)
					{
						// A single evaluator is shared by the state cache builder and the event
						// cache builder.
						var evaluateCtlExpressionAlgorithm = InitializeEvaluateCtlExpressionAlgorithm();
						var createStateCtlMddsAndExpressionsAlgorithm = InitializeCreateStateCtlMddsAndExpressionsAlgorithm(evaluateCtlExpressionAlgorithm);
						ExecuteAlgorithm(createStateCtlMddsAndExpressionsAlgorithm);

						// The state cache must exist before CalculateStateRewards runs in symbolic
						// mode.
						stateMddAndExpressionCache = createStateCtlMddsAndExpressionsAlgorithm.Cache;

						var createEventCtlMddsAndExpressionsAlgorithm = InitializeCreateEventCtlMddsAndExpressionsAlgorithm(evaluateCtlExpressionAlgorithm);
						ExecuteAlgorithm(createEventCtlMddsAndExpressionsAlgorithm);

						eventMddAndExpressionCache = createEventCtlMddsAndExpressionsAlgorithm.Cache;
					}

					// Instantaneous rewards are evaluated on probabilityVector. In a main run
					// RewardDerivates also receives each reward's partial derivatives; children
					// pass null and compute values only.
					NotifyObserver("BeforeInstReward");

					// ReSharper disable ExceptionNotDocumented

					CalculateStateRewards(probabilityVector, InstantaneousRewards, instantaneousStateBasedRewardConfigurations, finiteDifferenceWorkflow ? null : RewardDerivates);

					// ReSharper restore ExceptionNotDocumented

					if (analysisConfiguration.StateSpaceType == StateSpaceType.Explicit && instantaneousEventBasedRewardConfigurations.Count > 0)
					{
						// ReSharper disable ExceptionNotDocumented
						progressReporter.ReportMessage(ReportMessageLevel.Warning, "Can't evaluate event rewards from explicit state space");
						// ReSharper restore ExceptionNotDocumented
					}
					else if (analysisConfiguration.StateSpaceType == StateSpaceType.Symbolic && instantaneousEventBasedRewardConfigurations.Count > 0)
					{
						// ReSharper disable ExceptionNotDocumented
						CalculateEventRewards(probabilityVector, InstantaneousRewards, instantaneousEventBasedRewardConfigurations, finiteDifferenceWorkflow ? null : RewardDerivates);
						// ReSharper restore ExceptionNotDocumented
					}

					// Includes both state and event instantaneous rewards.
					TimeData.AfterInstRewardCalculation = stopwatch.ElapsedMilliseconds - TimeData.AfterProbabilityCalculation;
					MemoryData.AfterInstRewardCalculation = GC.GetTotalMemory(false);

					// Sensitivities are computed only when some reward asked for one, and only for
					// steady-state analysis.
					if (rewardsForSensitivities.Count != 0)
					{
						if (analysisConfiguration.AnalysisType == AnalysisType.SteadyState)
						{
							if (analysisConfiguration.SensitivityAlgorithm == null)
							{
								// ReSharper disable ExceptionNotDocumented
								progressReporter.ReportMessage(ReportMessageLevel.Failure, "Sensitivity analysis method is not specified.");
								// ReSharper restore ExceptionNotDocumented
							}
							else if (analysisConfiguration.SensitivityAlgorithm == SensitivityAlgorithm.SymbolicDifferential)
							{
								// The symbolic differential method sums two parts: rewards
								// evaluated on the sensitivity vector, and the reward derivatives
								// stored in RewardDerivates at the current probability vector.
								NotifyObserver("BeforeSensitivity");

								foreach (KeyValuePair<string, HashSet<string>> kv in rewardsForSensitivities)
								{
									// ReSharper disable ExceptionNotDocumented
									progressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating reward sensitivities for parameter {0}", kv.Key);
									progressReporter.ReportMessage(ReportMessageLevel.Info);
									// ReSharper restore ExceptionNotDocumented

									try
									{
										string sensitivityParameter = kv.Key;

										// A copy of the reward set for this parameter, used to
										// filter the reward configurations below.
										HashSet<string> rewardNames = new HashSet<string>(kv.Value);

										// Built in Run for every key of rewardsForSensitivities,
										// so this lookup finds an entry for each parameter of the
										// loop.
										ITransitionRateProvider<double> derivateRateProvider = derivateRateProviders[sensitivityParameter];

										// ReSharper disable ExceptionNotDocumented

										progressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating sensitivity vector for parameter '{0}'...", sensitivityParameter);
										progressReporter.ReportMessage(ReportMessageLevel.Info);

										// ReSharper restore ExceptionNotDocumented

										using (IBufferProvider sensitivityBufferProvider = globalBufferProviderFactory.Make())
										{
											IMatrix<double> derivatedGeneratorMatrix;

											if (analysisConfiguration.StateSpaceType == StateSpaceType.Explicit)
											{
												// The derived generator is composed silently, using
												// the derivative rate provider. In a main run this
												// also rebuilds the explicit iterator, or repeats
												// the macro search for Block-Kronecker.
												derivatedGeneratorMatrix = GetGeneratorMatrixFromExplicitStateSpace(sensitivityBufferProvider, derivateRateProvider, true);
											}
											else
											{
												derivatedGeneratorMatrix = GetGeneratorMatrixFromSymbolicStateSpace(sensitivityBufferProvider, derivateRateProvider, true);
											}

											// Solves for the sensitivity vector using the main
											// generator and probabilityVector, which must still be
											// live at this point.
											var instantaneousSteadyStateRewardSensitivityAlgorithm = InitializeInstantaneousSteadyStateRewardSensitivityAlgorithm(sensitivityBufferProvider, derivatedGeneratorMatrix);

											ExecuteAlgorithm(instantaneousSteadyStateRewardSensitivityAlgorithm);

											IVector<double> sensitivityVector = instantaneousSteadyStateRewardSensitivityAlgorithm.SensitivityVector;

											var instantaneousStateRewardConfigurations = instantaneousStateBasedRewardConfigurations.Where(rc => rewardNames.Contains(rc.ConfigurationName)).ToList();

											Dictionary<string, double> rewards = new Dictionary<string, double>();

											// Null derivatives keep RewardDerivates unchanged
											// while rewards are evaluated on the sensitivity
											// vector.
											CalculateStateRewards(sensitivityVector, rewards, instantaneousStateRewardConfigurations, null);

											if (analysisConfiguration.StateSpaceType == StateSpaceType.Explicit && instantaneousEventBasedRewardConfigurations.Count > 0)
											{
												// ReSharper disable ExceptionNotDocumented
												progressReporter.ReportMessage(ReportMessageLevel.Warning, "Can't evaluate event reward sensitivity from explicit state space");
												// ReSharper restore ExceptionNotDocumented
											}
											else if (analysisConfiguration.StateSpaceType == StateSpaceType.Symbolic && instantaneousEventBasedRewardConfigurations.Count > 0)
											{
												var instantaneousEventRewardConfigurations = instantaneousEventBasedRewardConfigurations.Where(rc => rewardNames.Contains(rc.ConfigurationName)).ToList();

												// ReSharper disable ExceptionNotDocumented
												CalculateEventRewards(sensitivityVector, rewards, instantaneousEventRewardConfigurations, null);
												// ReSharper restore ExceptionNotDocumented
											}

											// Collects, for each reward that asked for this
											// parameter, the derivative stored for it. Rewards
											// with no stored derivative are dropped, and so
											// receive no sensitivity below.
											Dictionary<string, double> derivatePart = RewardDerivates
                                                .Where(rd => rewardsForSensitivities[sensitivityParameter].Contains(rd.Key))
                                                .Where(rd => rd.Value.ContainsKey(sensitivityParameter))
                                                .ToDictionary(key => key.Key, val => val.Value[sensitivityParameter]);

											foreach (KeyValuePair<string, double> rs in rewards.Where(rs => derivatePart.ContainsKey(rs.Key)))
											{
												if (!ParameterSensitivities.ContainsKey(rs.Key))
												{
													ParameterSensitivities.Add(rs.Key, new Dictionary<string, double>());
												}

												// Example: a sensitivity-vector reward of 0.3 and a
												// derivative part of 0.05 give 0.35.
												double sensitivity = rs.Value + derivatePart[rs.Key];

												// Dictionary.Add throws on a duplicate key. Each
												// parameter is visited once per run, and Init clears
												// ParameterSensitivities beforehand.
												ParameterSensitivities[rs.Key].Add(sensitivityParameter, sensitivity);
											}
										}
									}
									catch (Exception e)
									{
										// ReSharper disable ExceptionNotDocumented
										progressReporter.ReportMessage(ReportMessageLevel.Failure, "Error: {0}", e.StackTrace);
										progressReporter.ReportMessage(ReportMessageLevel.Info);
										// ReSharper restore ExceptionNotDocumented

										if (rethrowExceptions)
										{
											// A failure for one parameter is logged with its stack
											// trace and the loop moves to the next parameter,
											// unless rethrowExceptions is set.
											throw;
										}
									}
								}
							}
							else if (analysisConfiguration.SensitivityAlgorithm == SensitivityAlgorithm.FiniteDifference)
							{
								// A missing grid size is reported as a failure without throwing,
								// so the run still completes.
								if (analysisConfiguration.GridSize == null)
								{
									// ReSharper disable ExceptionNotDocumented
									progressReporter.ReportMessage(ReportMessageLevel.Failure, "Grid size is not specified for finite difference sensitivity analysis.");
									// ReSharper restore ExceptionNotDocumented
								}
								else
								{
									foreach (KeyValuePair<string, HashSet<string>> kv in rewardsForSensitivities)
									{
										// ReSharper disable ExceptionNotDocumented
										progressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating reward sensitivities for parameter {0}", kv.Key);
										progressReporter.ReportMessage(ReportMessageLevel.Info);
										// ReSharper restore ExceptionNotDocumented

										try
										{
											string sensitivityParameter = kv.Key;

											// ReSharper disable ExceptionNotDocumented

											var instantaneousStateRewardConfigurations = instantaneousStateBasedRewardConfigurations.Where(rc => kv.Value.Contains(rc.ConfigurationName)).ToList();
											var instantaneousEventRewardConfigurations = instantaneousEventBasedRewardConfigurations.Where(rc => kv.Value.Contains(rc.ConfigurationName)).ToList();

											// The children get a clone of the configuration with
											// sensitivity settings cleared; their empty
											// sensitivity map would skip the sensitivity stage
											// anyway.
											var algCfg0 = analysisConfiguration.Clone();
											algCfg0.SensitivityAlgorithm = null;
											algCfg0.GridSize = null;

											// Backward child: it evaluates the model at the
											// parameter minus GridSize. It receives the parent's
											// converted net, partitions and state-space objects
											// through its fields, and finiteDifferenceWorkflow
											// makes it skip Init and exploration so these are
											// kept.
											var problem0 = new AnalysisWorkflow(welsatroPetriNet, algCfg0,
																				instantaneousStateRewardConfigurations,
																				new List<StateBasedRewardConfiguration>(),
																				instantaneousEventRewardConfigurations,
																				new List<EventBasedRewardConfiguration>(),
																				new List<RewardBasedRewardConfiguration>(),
                                                                                new Dictionary<string, HashSet<string>>(),
                                                                                progressReporter.GetNew("Sensitivity " + sensitivityParameter + "-h"),
								new NullMemoryProfiler(), rethrowExceptions)
											{
												finiteDifferenceWorkflow = true,
												gridSize = -(double)analysisConfiguration.GridSize,
												variable = sensitivityParameter,
												petriNet = this.petriNet,
												partitions = this.partitions,
												placeInfo = this.placeInfo,
												transitionInfo = this.transitionInfo,
                                                explicitStateSpaceAlgorithm = this.explicitStateSpaceAlgorithm,
												incidenceMatrix = this.incidenceMatrix,
												NumberOfStates = this.NumberOfStates,
												localMarkings = this.localMarkings,
												explicitStateSpaceIterator = this.explicitStateSpaceIterator,
												macroSearchAlgorithm = this.macroSearchAlgorithm,
												symbolicStateSpaceAlgorithm = this.symbolicStateSpaceAlgorithm,
												zetaMddGraph = this.zetaMddGraph,
												zetaMddRoot = this.zetaMddRoot,
												toEddSparse = this.toEddSparse,
												macroStateFinder = this.macroStateFinder,
												toEddBlock = this.toEddBlock,
												symbolicStateSpace = this.symbolicStateSpace,
												stateMddAndExpressionCache = this.stateMddAndExpressionCache,
												eventMddAndExpressionCache = this.eventMddAndExpressionCache
											};

											// ReSharper restore ExceptionNotDocumented

											problem0.Run(token);

											// Forward child: same setup as the backward child but
											// with plus GridSize, evaluating at the parameter plus
											// the step.
											var problem1 = new AnalysisWorkflow(welsatroPetriNet, algCfg0, instantaneousStateRewardConfigurations,
																				new List<StateBasedRewardConfiguration>(),
																				instantaneousEventRewardConfigurations,
																				new List<EventBasedRewardConfiguration>(),
																				new List<RewardBasedRewardConfiguration>(),
                                                                                new Dictionary<string, HashSet<string>>(),
																				progressReporter.GetNew("Sensitivity " + sensitivityParameter + "+h"),
								new NullMemoryProfiler(), rethrowExceptions)
											{
												finiteDifferenceWorkflow = true,
												gridSize = (double)analysisConfiguration.GridSize,
												variable = sensitivityParameter,
												petriNet = this.petriNet,
												partitions = this.partitions,
												placeInfo = this.placeInfo,
												transitionInfo = this.transitionInfo,
                                                explicitStateSpaceAlgorithm = this.explicitStateSpaceAlgorithm,
												incidenceMatrix = this.incidenceMatrix,
												NumberOfStates = this.NumberOfStates,
												localMarkings = this.localMarkings,
												explicitStateSpaceIterator = this.explicitStateSpaceIterator,
												macroSearchAlgorithm = this.macroSearchAlgorithm,
												symbolicStateSpaceAlgorithm = this.symbolicStateSpaceAlgorithm,
												zetaMddGraph = this.zetaMddGraph,
												zetaMddRoot = this.zetaMddRoot,
												toEddSparse = this.toEddSparse,
												macroStateFinder = this.macroStateFinder,
												toEddBlock = this.toEddBlock,
												symbolicStateSpace = this.symbolicStateSpace,
												stateMddAndExpressionCache = this.stateMddAndExpressionCache,
												eventMddAndExpressionCache = this.eventMddAndExpressionCache
											};

											// The children run one after the other with the
											// parent's token and dispose their own buffer
											// providers. A reward missing from either child yields
											// no sensitivity entry.
											problem1.Run(token);

											foreach (string rewardName in kv.Value)
											{
												if (problem0.InstantaneousRewards.ContainsKey(rewardName) && problem1.InstantaneousRewards.ContainsKey(rewardName))
												{
													double negative = problem0.InstantaneousRewards[rewardName];
													double positive = problem1.InstantaneousRewards[rewardName];

													// Central difference: (positive - negative) / (2 *
													// GridSize), written with halves. Example: negative
													// 1.0, positive 1.2, GridSize 0.1 gives (-0.5 + 0.6)
													// / 0.1 = 1.0.
													double sensitivity = ((-0.5 * negative) + (0.5 * positive)) / (double)analysisConfiguration.GridSize;

													// NaN is reported but still stored.
													if (double.IsNaN(sensitivity))
													{
														// ReSharper disable ExceptionNotDocumented
														progressReporter.ReportMessage(ReportMessageLevel.Failure, "NaN sensitivity. Negative: {0}, positive: {1}", negative, positive);
														// ReSharper restore ExceptionNotDocumented
													}

													if (!ParameterSensitivities.ContainsKey(rewardName))
													{
														ParameterSensitivities.Add(rewardName, new Dictionary<string, double>());
													}

													ParameterSensitivities[rewardName].Add(sensitivityParameter, sensitivity);
												}
											}
										}
										catch (Exception e)
										{
											// ReSharper disable ExceptionNotDocumented
											progressReporter.ReportMessage(ReportMessageLevel.Failure, "Error: {0}", e.StackTrace);
											progressReporter.ReportMessage(ReportMessageLevel.Info);
											// ReSharper restore ExceptionNotDocumented

											if (rethrowExceptions)
											{
												throw;
											}
										}
									}
								}
							}
							else
							{
								// ReSharper disable ExceptionNotDocumented
								// ReSharper disable PossibleInvalidOperationException
								progressReporter.ReportMessage(ReportMessageLevel.Failure, "Unknown sensitivity analysis method: {0}", analysisConfiguration.SensitivityAlgorithm.Value);
								// ReSharper restore PossibleInvalidOperationException
								// ReSharper restore ExceptionNotDocumented
							}
						}
						else
						{
							// ReSharper disable ExceptionNotDocumented
							progressReporter.ReportMessage(ReportMessageLevel.Failure, "Sensitivity analysis is not supported for transient analysis");
							// ReSharper restore ExceptionNotDocumented
						}
					}

					// Measured from the instantaneous-reward stage value, whether or not
					// sensitivities ran.
					TimeData.AfterSensitivityCalculation = stopwatch.ElapsedMilliseconds - TimeData.AfterInstRewardCalculation;
					MemoryData.AfterSensitivityCalculation = GC.GetTotalMemory(false);

					// The probability vector is handed back to the provider after instantaneous
					// rewards and sensitivities, its last users in this method.
					if (probabilityVector is IDisposable)
					{
						// ReSharper disable ExceptionNotDocumented
						progressReporter.ReportMessage(ReportMessageLevel.Info, "Disposing probability vector...");
						progressReporter.ReportMessage(ReportMessageLevel.Info);
						// ReSharper restore ExceptionNotDocumented

						bufferProvider.UngetObject(probabilityVector);
					}

					// True only for transient analysis that has accumulated state-based rewards.
					if (computeAccumulated)
					{
						NotifyObserver("BeforeAccProbability");

						// Always uses Uniformization with accumulation on, whatever AlgorithmType
						// says. TransientTime was already checked in the transient branch above.
						accumulatedProbabilityVector = GetAccumulatedProbabilityVectorForTransient(bufferProvider);

						TimeData.AfterAccProbabilityCalculation = stopwatch.ElapsedMilliseconds - TimeData.AfterSensitivityCalculation;
						MemoryData.AfterAccProbabilityCalculation = GC.GetTotalMemory(false);

						// ReSharper disable ExceptionNotDocumented
						progressReporter.ReportMessage(ReportMessageLevel.Info, "Accumulated sum: " + accumulatedProbabilityVector.Sum());
						progressReporter.ReportMessage(ReportMessageLevel.Info);

						NotifyObserver("BeforeAccReward");

						// Accumulated rewards never collect derivatives, because null is passed.
						CalculateStateRewards(accumulatedProbabilityVector, AccumulatedRewards, accumulatedStateBasedRewardConfigurations, null);
						// ReSharper restore ExceptionNotDocumented

						if (analysisConfiguration.StateSpaceType == StateSpaceType.Explicit && accumulatedEventBasedRewardConfigurations.Count > 0)
						{
							// ReSharper disable ExceptionNotDocumented
							progressReporter.ReportMessage(ReportMessageLevel.Warning, "Can't evaluate event rewards from explicit state space");
							// ReSharper restore ExceptionNotDocumented
						}
						else if (analysisConfiguration.StateSpaceType == StateSpaceType.Symbolic && accumulatedEventBasedRewardConfigurations.Count > 0)
						{
							// ReSharper disable ExceptionNotDocumented
							CalculateEventRewards(accumulatedProbabilityVector, AccumulatedRewards, accumulatedEventBasedRewardConfigurations, null);
							// ReSharper restore ExceptionNotDocumented
						}

						TimeData.AfterAccRewardCalculation = stopwatch.ElapsedMilliseconds - TimeData.AfterAccProbabilityCalculation;
						MemoryData.AfterAccRewardCalculation = GC.GetTotalMemory(false);
					}

					// Reward Configurations
					if (rewardBasedRewardConfigurations.Count > 0)
					{
						// Complex rewards combine the instantaneous and accumulated values
						// computed above, so this stage must come after both.
						NotifyObserver("BeforeCompReward");

						// ReSharper disable ExceptionNotDocumented
						progressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating complex rewards...");
						progressReporter.ReportMessage(ReportMessageLevel.Info);
						// ReSharper restore ExceptionNotDocumented

						ComplexRewardCalculationAlgorithm complexRewardCalculationAlgorithm = InitializeComplexRewardCalculationAlgorithm();

						// A single algorithm instance is reused for each configuration. Its
						// RewardConfiguration is replaced before each run.
						foreach (RewardBasedRewardConfiguration rewardConfiguration in rewardBasedRewardConfigurations)
						{
							complexRewardCalculationAlgorithm.RewardConfiguration = rewardConfiguration;

							try
							{
								ExecuteAlgorithm(complexRewardCalculationAlgorithm);
								// A failure, including a duplicate configuration name, is logged
								// by message only and the loop continues; the missing value later
								// shows as NaN.
								ComplexRewards.Add(rewardConfiguration.ConfigurationName, complexRewardCalculationAlgorithm.Reward);
							}
							catch (Exception e)
							{
								// ReSharper disable ExceptionNotDocumented
								progressReporter.ReportMessage(ReportMessageLevel.Failure, "Error: {0}", e.Message);
								progressReporter.ReportMessage(ReportMessageLevel.Info);
								// ReSharper restore ExceptionNotDocumented
							}
						}
					}

					// Results are rebuilt from scratch on each run that reaches this point.
					AnalysisResults = new List<IAnalysisResult>();

					foreach (StateBasedRewardConfiguration rewardConfiguration in instantaneousStateBasedRewardConfigurations)
					{
						// Example: reward "R" gives the label "R_inst", and its sensitivity to
						// parameter "p" gives "R_sens_p".
						string label = string.Format("{0}_inst", rewardConfiguration.ConfigurationName);

						if (InstantaneousRewards.ContainsKey(rewardConfiguration.ConfigurationName))
						{
							AnalysisResults.Add(new AnalysisResultOfReward<double>(rewardConfiguration.ConfigurationName, label, InstantaneousRewards[rewardConfiguration.ConfigurationName], InstantaneousRewards[rewardConfiguration.ConfigurationName].ToString(CultureInfo.InvariantCulture)));
						}
						else
						{
							// A reward whose calculation failed or was skipped is still listed,
							// with NaN and "NA".
							AnalysisResults.Add(new AnalysisResultOfReward<double>(rewardConfiguration.ConfigurationName, label, double.NaN, "NA"));
						}

						if (sensitivitiesForRewards.ContainsKey(rewardConfiguration.ConfigurationName))
						{
							foreach (string parameter in sensitivitiesForRewards[rewardConfiguration.ConfigurationName])
							{
								if (ParameterSensitivities.ContainsKey(rewardConfiguration.ConfigurationName) && ParameterSensitivities[rewardConfiguration.ConfigurationName].ContainsKey(parameter))
								{
									// Sensitivity results are flagged with IsRewardSensitivity and
									// the parameter name. Values are formatted with the invariant
									// culture so the decimal separator does not depend on locale.
									AnalysisResults.Add(new AnalysisResultOfReward<double>(rewardConfiguration.ConfigurationName, string.Format("{0}_sens_{1}", rewardConfiguration.ConfigurationName, parameter), ParameterSensitivities[rewardConfiguration.ConfigurationName][parameter], ParameterSensitivities[rewardConfiguration.ConfigurationName][parameter].ToString(CultureInfo.InvariantCulture)) { IsRewardSensitivity = true, Sensitivity = parameter });
								}
								else
								{
									AnalysisResults.Add(new AnalysisResultOfReward<double>(rewardConfiguration.ConfigurationName, string.Format("{0}_sens_{1}", rewardConfiguration.ConfigurationName, parameter), double.NaN, "NA") { IsRewardSensitivity = true, Sensitivity = parameter });
								}
							}
						}
					}

					// Event rewards follow the same labelling and sensitivity rules as state
					// rewards.
					foreach (EventBasedRewardConfiguration rewardConfiguration in instantaneousEventBasedRewardConfigurations)
					{
						string label = string.Format("{0}_inst", rewardConfiguration.ConfigurationName);

						if (InstantaneousRewards.ContainsKey(rewardConfiguration.ConfigurationName))
						{
							AnalysisResults.Add(new AnalysisResultOfReward<double>(rewardConfiguration.ConfigurationName, label, InstantaneousRewards[rewardConfiguration.ConfigurationName], InstantaneousRewards[rewardConfiguration.ConfigurationName].ToString(CultureInfo.InvariantCulture)));
						}
						else
						{
							AnalysisResults.Add(new AnalysisResultOfReward<double>(rewardConfiguration.ConfigurationName, label, double.NaN, "NA"));
						}

						if (sensitivitiesForRewards.ContainsKey(rewardConfiguration.ConfigurationName))
						{
							foreach (string parameter in sensitivitiesForRewards[rewardConfiguration.ConfigurationName])
							{
								if (ParameterSensitivities.ContainsKey(rewardConfiguration.ConfigurationName) && ParameterSensitivities[rewardConfiguration.ConfigurationName].ContainsKey(parameter))
								{
									AnalysisResults.Add(new AnalysisResultOfReward<double>(rewardConfiguration.ConfigurationName, string.Format("{0}_sens_{1}", rewardConfiguration.ConfigurationName, parameter), ParameterSensitivities[rewardConfiguration.ConfigurationName][parameter], ParameterSensitivities[rewardConfiguration.ConfigurationName][parameter].ToString(CultureInfo.InvariantCulture)) { IsRewardSensitivity = true, Sensitivity = parameter });
								}
								else
								{
									AnalysisResults.Add(new AnalysisResultOfReward<double>(rewardConfiguration.ConfigurationName, string.Format("{0}_sens_{1}", rewardConfiguration.ConfigurationName, parameter), double.NaN, "NA") { IsRewardSensitivity = true, Sensitivity = parameter });
								}
							}
						}
					}

					// Accumulated results use the "_acc" suffix, carry Accumulated = true and have
					// no sensitivity entries.
					foreach (StateBasedRewardConfiguration rewardConfiguration in accumulatedStateBasedRewardConfigurations)
					{
						string label = string.Format("{0}_acc", rewardConfiguration.ConfigurationName);

						if (AccumulatedRewards.ContainsKey(rewardConfiguration.ConfigurationName))
						{
							AnalysisResults.Add(new AnalysisResultOfReward<double>(rewardConfiguration.ConfigurationName, label, AccumulatedRewards[rewardConfiguration.ConfigurationName], AccumulatedRewards[rewardConfiguration.ConfigurationName].ToString(CultureInfo.InvariantCulture)) { Accumulated = true });
						}
						else
						{
							AnalysisResults.Add(new AnalysisResultOfReward<double>(rewardConfiguration.ConfigurationName, label, double.NaN, "NA") { Accumulated = true });
						}
					}

					foreach (EventBasedRewardConfiguration rewardConfiguration in accumulatedEventBasedRewardConfigurations)
					{
						string label = string.Format("{0}_acc", rewardConfiguration.ConfigurationName);

						if (AccumulatedRewards.ContainsKey(rewardConfiguration.ConfigurationName))
						{
							AnalysisResults.Add(new AnalysisResultOfReward<double>(rewardConfiguration.ConfigurationName, label, AccumulatedRewards[rewardConfiguration.ConfigurationName], AccumulatedRewards[rewardConfiguration.ConfigurationName].ToString(CultureInfo.InvariantCulture)) { Accumulated = true });
						}
						else
						{
							AnalysisResults.Add(new AnalysisResultOfReward<double>(rewardConfiguration.ConfigurationName, label, double.NaN, "NA") { Accumulated = true });
						}
					}

					// Complex rewards use the bare configuration name as their label.
					foreach (RewardBasedRewardConfiguration rewardConfiguration in rewardBasedRewardConfigurations)
					{
						if (ComplexRewards.ContainsKey(rewardConfiguration.ConfigurationName))
						{
							AnalysisResults.Add(new AnalysisResultOfReward<double>(rewardConfiguration.ConfigurationName, rewardConfiguration.ConfigurationName, ComplexRewards[rewardConfiguration.ConfigurationName], ComplexRewards[rewardConfiguration.ConfigurationName].ToString(CultureInfo.InvariantCulture)));
						}
						else
						{
							AnalysisResults.Add(new AnalysisResultOfReward<double>(rewardConfiguration.ConfigurationName, rewardConfiguration.ConfigurationName, double.NaN, "NA"));
						}
					}

					// The HashSet merges reward names that appear in more than one list, so each
					// is reported once.
					var allRewardNames = new HashSet<string>(instantaneousStateBasedRewardConfigurations.Select(r => r.ConfigurationName));
					allRewardNames.UnionWith(accumulatedStateBasedRewardConfigurations.Select(r => r.ConfigurationName));
					allRewardNames.UnionWith(instantaneousEventBasedRewardConfigurations.Select(r => r.ConfigurationName));
					allRewardNames.UnionWith(accumulatedEventBasedRewardConfigurations.Select(r => r.ConfigurationName));

					// ReSharper disable ExceptionNotDocumented
					progressReporter.ReportMessage(ReportMessageLevel.Info);

					foreach (string rewardName in allRewardNames)
					{
						progressReporter.ReportMessage(ReportMessageLevel.Info, "Results for reward '{0}'", rewardName);

						if (InstantaneousRewards.ContainsKey(rewardName))
						{
							progressReporter.ReportMessage(ReportMessageLevel.Info, "\tInstantaneous: '{0}'", InstantaneousRewards[rewardName]);
						}

						if (AccumulatedRewards.ContainsKey(rewardName))
						{
							progressReporter.ReportMessage(ReportMessageLevel.Info, "\tAccumulated: '{0}'", AccumulatedRewards[rewardName]);
						}

						if (ParameterSensitivities.ContainsKey(rewardName))
						{
							progressReporter.ReportMessage(ReportMessageLevel.Info, "\tSensitivities for variables:");

							foreach (var kv in ParameterSensitivities[rewardName])
							{
								progressReporter.ReportMessage(ReportMessageLevel.Info, "\t\t{0}: {1}", kv.Key, kv.Value);
							}
						}

						progressReporter.ReportMessage(ReportMessageLevel.Info);
					}

					// Complex rewards are logged separately because they are not part of
					// allRewardNames.
					foreach (string rewardName in ComplexRewards.Keys)
					{
						progressReporter.ReportMessage(ReportMessageLevel.Info, "Result for complex reward '{0}': {1}", rewardName, ComplexRewards[rewardName]);
					}
					// ReSharper restore ExceptionNotDocumented

					// ReSharper disable ExceptionNotDocumented
					progressReporter.ReportMessage(ReportMessageLevel.Info, "Disposing data structures...");
					// ReSharper restore ExceptionNotDocumented

					ReportCompletion();
				}
				finally
				{
					// Run(token) always disposes the provider. A caller of Run(token, false) keeps
					// the buffers behind GeneratorMatrix and ProbabilityVector alive.
					if (dispose)
					{
						bufferProvider.Dispose();
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Cancellation path: it records time and peak working set, reports cancellation
				// and marks the run unsuccessful with "CANCELED".
				TimeData.Summary = stopwatch.ElapsedMilliseconds;
				// ReSharper disable once ExceptionNotDocumented
				MemoryData.Summary = Process.GetCurrentProcess().PeakWorkingSet64;
				// ReSharper disable once ExceptionNotDocumented
				progressReporter.ReportCancellation(TimeData.Summary);

				// ReSharper disable once ExceptionNotDocumented
				stopwatch.Stop();

				IsRunning = false;
				IsSuccessful = false;
				ErrorMessage = "CANCELED";
				CompletionTimeInMilliseconds = stopwatch.ElapsedMilliseconds;

				if (WorkflowObserver != null)
				{
					WorkflowObserver.WorkflowFinished();
				}

				if (rethrowExceptions)
				{
					throw;
				}
			}
			catch (Exception e)
			{
				// Failure path: it records the same figures, reports the exception message and
				// marks the run unsuccessful.
				TimeData.Summary = stopwatch.ElapsedMilliseconds;
				// ReSharper disable once ExceptionNotDocumented
				MemoryData.Summary = Process.GetCurrentProcess().PeakWorkingSet64;
				// ReSharper disable ExceptionNotDocumented
				progressReporter.ReportMessage(ReportMessageLevel.Failure, e.Message);
				progressReporter.ReportFailure(TimeData.Summary);
				// ReSharper restore ExceptionNotDocumented
				// ReSharper disable once ExceptionNotDocumented
				stopwatch.Stop();

				IsRunning = false;
				IsSuccessful = false;
				ErrorMessage = e.Message;
				CompletionTimeInMilliseconds = stopwatch.ElapsedMilliseconds;

				if (WorkflowObserver != null)
				{
					WorkflowObserver.WorkflowFinished();
				}

				if (rethrowExceptions)
				{
					throw;
				}
			}
		}

		/// <summary>
		/// Sets the process-wide OperationContext.Default. Null and None clear the configuration; a
		/// value other than Parallel or Sequential throws ArgumentException.
		/// </summary>
		private void SetOperationConfiguration(OperationConfigurationType? type)
		{
			if (type == null || type == OperationConfigurationType.None)
			{
				OperationContext.Default.Configure(null);
				return;
			}

			switch (type)
			{
				case OperationConfigurationType.Parallel:
					OperationContext.Default.Configure(OperationConfigurations.Parallel());
					break;
				case OperationConfigurationType.Sequential:
					OperationContext.Default.Configure(OperationConfigurations.Sequential());
					break;
				default:
					throw new ArgumentException("Unknown operation configuration type", "type");
			}
		}

		/// <summary>
		/// Composes the explicit generator with the given rate provider. Main runs also build the
		/// state iterator that the explicit reward calculation needs; children reuse the parent's
		/// iterator.
		/// </summary>
		private IMatrix<double> GetGeneratorMatrixFromExplicitStateSpace(IBufferProvider bufferProvider, ITransitionRateProvider<double> rateProvider, bool silent = false)
		{
			if (analysisConfiguration.GeneratorType == null)
			{
				throw new InvalidOperationException("Generator matrix composing method is not specified");
			}

			// Dense and Sparse share one composer, and the CreateDenseMatrix flag selects between
			// them.
			if (analysisConfiguration.GeneratorType == GeneratorType.Dense || analysisConfiguration.GeneratorType == GeneratorType.Sparse)
			{
				var generatorMatrixComposer = InitializeExplicitGeneratorMatrixComposerAlgorithm(bufferProvider, rateProvider, silent);
				ExecuteAlgorithm(generatorMatrixComposer);

				if (!finiteDifferenceWorkflow)
				{
					explicitStateSpaceIterator = new SimpleExplicitStateSpaceIterator(explicitStateSpaceAlgorithm.ModelStateSpace);
				}

				return generatorMatrixComposer.GeneratorMatrix;
			}

			// The macro search must run before the composer, which reads its mappings, indexer and
			// reachability. Children use the parent's macroSearchAlgorithm.
			if (analysisConfiguration.GeneratorType == GeneratorType.BlockKronecker)
			{
				if (!finiteDifferenceWorkflow)
				{
					macroSearchAlgorithm = InitializeMacroStateSearchAlgorithm(silent);
					ExecuteAlgorithm(macroSearchAlgorithm);

					explicitStateSpaceIterator = new MicroMacroExplicitStateSpaceIterator(macroSearchAlgorithm.ComponentMacroMappings, macroSearchAlgorithm.MacroStateSpaceIndexer, macroSearchAlgorithm.MacroStateSpaceReachability);
				}

				var blockKroneckerGeneratorMatrixComposer = InitializeBlockKroneckerGeneratorMatrixComposerAlgorithm(bufferProvider, rateProvider, silent);
				ExecuteAlgorithm(blockKroneckerGeneratorMatrixComposer);

				return blockKroneckerGeneratorMatrixComposer.GeneratorMatrix;
			}

			throw new InvalidOperationException("Unknown generator composer algorithm type: " + analysisConfiguration.GeneratorType);
		}

		/// <summary>
		/// Composes a generator from the symbolic state space. In main runs it first converts the
		/// MDD and builds the EDD state space; children reuse these objects from the parent.
		/// </summary>
		private IMatrix<double> GetGeneratorMatrixFromSymbolicStateSpace(IBufferProvider bufferProvider, ITransitionRateProvider<double> rateProvider, bool silent = false)
		{
			if (analysisConfiguration.GeneratorType == null)
			{
				throw new InvalidOperationException("Generator matrix composing method is not specified");
			}

			if (analysisConfiguration.GeneratorType == GeneratorType.Sparse)
			{
				if (!finiteDifferenceWorkflow)
				{
					// The converted MDD and root are kept in fields because the CTL evaluator
					// later targets this graph.
					var toZetaMdd = InitializeMddConverterAlgorithm(silent);
					ExecuteAlgorithm(toZetaMdd);

					zetaMddGraph = toZetaMdd.ConvertedMdd;
					zetaMddRoot = toZetaMdd.ConvertedRoot;

					toEddSparse = InitializeLexicographicIndexMapEddBuilder(toZetaMdd, silent);
					ExecuteAlgorithm(toEddSparse);

					// symbolicStateSpace is what the symbolic reward calculators iterate.
					symbolicStateSpace = toEddSparse.StateSpace;
				}

				var eddSparseGeneratorMatrixComposer = InitializeEddSparseGeneratorMatrixComposerAlgorithm(bufferProvider, rateProvider, silent);
				ExecuteAlgorithm(eddSparseGeneratorMatrixComposer);

				return eddSparseGeneratorMatrixComposer.GeneratorMatrix;
			}

			// Dense generators are rejected for symbolic state spaces, before any conversion work
			// is done.
			if (analysisConfiguration.GeneratorType == GeneratorType.Dense)
			{
				throw new NotSupportedException("Composing dense generator matrix from symbolic state space is not efficient, thus not supported");
			}

			// Block path: the MDD is converted, macro states are found in it, and an EDD is built
			// over the macro MDD. The state space pairs the macro EDD with the local macro states.
			if (analysisConfiguration.GeneratorType == GeneratorType.BlockKronecker)
			{
				if (!finiteDifferenceWorkflow)
				{
					var toZetaMdd = InitializeMddConverterAlgorithm(silent);
					ExecuteAlgorithm(toZetaMdd);

					zetaMddGraph = toZetaMdd.ConvertedMdd;
					zetaMddRoot = toZetaMdd.ConvertedRoot;

					macroStateFinder = InitializeMddMacroStateFinder(toZetaMdd, silent);
					ExecuteAlgorithm(macroStateFinder);

					toEddBlock = InitializeLexicographicIndexMapEddBuilder(macroStateFinder, silent);
					ExecuteAlgorithm(toEddBlock);

					symbolicStateSpace = new MacroMicroSymbolicStateSpace(toEddBlock.StateSpace, macroStateFinder.LocalMacroStates);
				}

				var blockKroneckerGeneratorMatrixComposer = InitializeEddBlockKroneckerGeneratorMatrixComposerAlgorithm(bufferProvider, rateProvider);
				ExecuteAlgorithm(blockKroneckerGeneratorMatrixComposer);

				// With UseKroneckerSplitting true the Kronecker matrix is converted to AUNF form.
				// Null or false returns the Kronecker matrix as composed.
				if (analysisConfiguration.UseKroneckerSplitting != null)
				{
					if (analysisConfiguration.UseKroneckerSplitting.Value)
					{
						KroneckerToAunfMatrixConverterAlgorithm aunfConverter = new KroneckerToAunfMatrixConverterAlgorithm
						{
							// ReSharper disable ExceptionNotDocumented
							BufferProvider = bufferProvider,

							CancellationToken = token,
							ProgressReporter = progressReporter.GetNew("AUNF conversion"),
							InputMatrix = blockKroneckerGeneratorMatrixComposer.GeneratorMatrix,
							SplitHeuristicAlgorithm = new SimpleAunfMatrixSplitHeuristicAlgorithm<double>
							{
								CancellationToken = token,
								ProgressReporter = new NullProgressReporter("AUNF Split Heuristic")
							}
							// ReSharper restore ExceptionNotDocumented
						};

						ExecuteAlgorithm(aunfConverter);

						return aunfConverter.OutputMatrix;
					}
				}

				return blockKroneckerGeneratorMatrixComposer.GeneratorMatrix;
			}

			throw new InvalidOperationException("Unknown generator composer algorithm type: " + analysisConfiguration.GeneratorType);
		}

		/// <summary>
		/// Builds and runs the configured outer solver on generatorMatrix; it throws when
		/// AlgorithmType is missing or unknown.
		/// </summary>
		private IVector<double> GetProbabilityVectorForSteadyState(IBufferProvider bufferProvider)
		{
			ILinearEquationSolver<double> algorithm;

			if (analysisConfiguration.AlgorithmType == null)
			{
				throw new InvalidOperationException("Steady state analysis algorithm type is not specified");
			}

			algorithm = InitializeOuterLinearEquationSolver(bufferProvider);

			ExecuteAlgorithm(algorithm);

			// LU and the two group solvers are given a zero right vector, so their result is
			// rescaled to sum to 1. Example: [2, 6] has sum 8, and scaling by 0.125 gives [0.25,
			// 0.75].
			if (analysisConfiguration.AlgorithmType == AlgorithmType.Lu || analysisConfiguration.AlgorithmType == AlgorithmType.GroupGaussSeidel || analysisConfiguration.AlgorithmType == AlgorithmType.GroupJacobi)
			{
				algorithm.ResultVector.Scale(1.0 / algorithm.ResultVector.Sum());
			}

			return algorithm.ResultVector;
		}

		/// <summary>
		/// Only Uniformization and TR-BDF2 are accepted, and both need a tolerance.
		/// </summary>
		private IVector<double> GetProbabilityVectorForTransient(IBufferProvider bufferProvider)
		{
			if (analysisConfiguration.AlgorithmType == null)
			{
				throw new InvalidOperationException("Transient analysis algorithm type is not specified");
			}

			if (analysisConfiguration.AlgorithmType == AlgorithmType.Uniformization)
			{
				if (analysisConfiguration.Tolerance == null)
				{
					throw new InvalidOperationException("Tolerance for the Uniformization algorithm is not specified");
				}

				Uniformization uniformization = InitializeUniformization(bufferProvider, false);
				ExecuteAlgorithm(uniformization);

				return uniformization.ResultDistribution;
			}

			if (analysisConfiguration.AlgorithmType == AlgorithmType.Trbdf2)
			{
				if (analysisConfiguration.Tolerance == null)
				{
					throw new InvalidOperationException("Tolerance for the TR-BDF2 algorithm is not specified");
				}

				TrBdf2 trbdf2 = InitializeTrbdf2(bufferProvider);
				ExecuteAlgorithm(trbdf2);

				return trbdf2.ResultDistribution;
			}

			throw new InvalidOperationException("Unknown transient analysis algorithm type: " + analysisConfiguration.AlgorithmType);
		}

		/// <summary>
		/// Accumulated transient probabilities always come from Uniformization with IsAccumulated
		/// set.
		/// </summary>
		private IVector<double> GetAccumulatedProbabilityVectorForTransient(IBufferProvider bufferProvider)
		{
			if (analysisConfiguration.Tolerance == null)
			{
				throw new InvalidOperationException("Tolerance for the Uniformization algorithm is not specified");
			}

			Uniformization uniformization = InitializeUniformization(bufferProvider, true);

			ExecuteAlgorithm(uniformization);

			return uniformization.ResultDistribution;
		}

		/// <summary>
		/// Chooses the solver from InnerAlgorithmType when inner is true, otherwise from
		/// AlgorithmType. Null or an unmatched value returns null, which the callers turn into an
		/// InvalidOperationException.
		/// </summary>
		private ILinearEquationSolver<double> InitializeLinearEquationSolver(IBufferProvider bufferProvider, bool inner, bool silent)
		{
			switch (inner ? analysisConfiguration.InnerAlgorithmType : analysisConfiguration.AlgorithmType)
			{
				case AlgorithmType.Bicgstab:
					return InitializeBicgstabIteration(bufferProvider, inner, silent);
				case AlgorithmType.GBicgstab:
					return InitializeGBicgstabIteration(bufferProvider, inner, silent);
				case AlgorithmType.IdrStab:
					return InitializeIdrStabIteration(bufferProvider, inner, silent);
				case AlgorithmType.GaussSeidel:
					return InitializeGaussSeidelIteration(bufferProvider, inner, silent);
				case AlgorithmType.Jacobi:
					return InitializeJacobiIteration(bufferProvider, inner, silent);
				case AlgorithmType.Power:
					return InitializePowerIteration(bufferProvider, inner, silent);
				case AlgorithmType.Lu:
					return InitializeLuLinearEquationSolver(bufferProvider, inner, silent);
				case AlgorithmType.GroupGaussSeidel:
					return InitializeGroupGaussSeidelIteration(bufferProvider, InitializeInnerLinearEquationSolver(bufferProvider, "Gauss-Seidel"), false);
				case AlgorithmType.GroupJacobi:
					return InitializeGroupJacobiIteration(bufferProvider, false);
			}

			return null;
		}

		/// <summary>
		/// Builds the top-level solver and checks that the group variants have an inner algorithm
		/// type and at least one stopping criterion.
		/// </summary>
		private ILinearEquationSolver<double> InitializeOuterLinearEquationSolver(IBufferProvider bufferProvider, bool silent = false)
		{
			ILinearEquationSolver<double> algorithm = InitializeLinearEquationSolver(bufferProvider, false, silent);

			if (algorithm == null)
			{
				throw new InvalidOperationException("Unknown steady state analysis algorithm type " + analysisConfiguration.AlgorithmType);
			}

			// For group Gauss-Seidel, a fresh inner solver from InnerAlgorithmType is assigned to
			// the group algorithm here.
			if (analysisConfiguration.AlgorithmType == AlgorithmType.GroupGaussSeidel)
			{
				// ReSharper disable PossibleInvalidOperationException

				if (analysisConfiguration.InnerAlgorithmType == null)
				{
					throw new InvalidOperationException("Steady state analysis inner algorithm type for group Gauss-Seidel iteration is not specified");
				}

				CheckToleranceAndMaxIteration("Group Gauss-Seidel");

				ILinearEquationSolver<double> innerAlgorithm = InitializeInnerLinearEquationSolver(bufferProvider, "Gauss-Seidel");

				((GroupGaussSeidelIteration)algorithm).InnerLinearEquationSolver = innerAlgorithm;

				// ReSharper restore PossibleInvalidOperationException
			}
			else if (analysisConfiguration.AlgorithmType == AlgorithmType.GroupJacobi)
			{
				// ReSharper disable PossibleInvalidOperationException

				if (analysisConfiguration.InnerAlgorithmType == null)
				{
					throw new InvalidOperationException("Steady state analysis algorithm type for group Jacobi iteration is not specified");
				}

				CheckToleranceAndMaxIteration("Group Jacobi");

				// ReSharper restore PossibleInvalidOperationException
			}

			return algorithm;
		}

		/// <summary>
		/// Inner solvers are silent by default; the label names the group or outer method in the
		/// error message.
		/// </summary>
		private ILinearEquationSolver<double> InitializeInnerLinearEquationSolver(IBufferProvider bufferProvider, string algorithm, bool silent = true)
		{
			ILinearEquationSolver<double> result = InitializeLinearEquationSolver(bufferProvider, true, silent);

			if (result == null)
			{
				throw new InvalidOperationException("Unknown steady state analysis inner algorithm type for group " + algorithm + " iteration: " + analysisConfiguration.InnerAlgorithmType);
			}

			return result;
		}

		/// <summary>
		/// Reads toEddBlock, symbolicStateSpaceAlgorithm and macroStateFinder, so the symbolic
		/// block preparation must have run first, either in this run or in the parent.
		/// </summary>
		private EddBlockKroneckerGeneratorMatrixComposerAlgorithm InitializeEddBlockKroneckerGeneratorMatrixComposerAlgorithm(IBufferProvider bufferProvider, ITransitionRateProvider<double> rateProvider, bool silent = false)
		{
			// ReSharper disable ExceptionNotDocumented
			EddBlockKroneckerGeneratorMatrixComposerAlgorithm algorithm = new EddBlockKroneckerGeneratorMatrixComposerAlgorithm
			{
				CancellationToken = token,
				TransitionRateProvider = rateProvider,
				OutputBufferProvider = bufferProvider,
				MacroStateSpace = toEddBlock.StateSpace,
				LocalStateTransitions = symbolicStateSpaceAlgorithm.LocalStateTransitions,
				LocalMacroStates = macroStateFinder.LocalMacroStates,
				ProgressReporter = !silent ? progressReporter.GetNew("Symbolic Macro States") : new NullProgressReporter("Symbolic Macro States")
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Searches macro states in the converted MDD starting from its micro-level root.
		/// </summary>
		private MddMacroStateFinder InitializeMddMacroStateFinder(MddConverterAlgorithm toZetaMdd, bool silent = false)
		{
			// ReSharper disable ExceptionNotDocumented
			MddMacroStateFinder algorithm = new MddMacroStateFinder
			{
				// ReSharper restore ExceptionNotDocumented
				CancellationToken = token,
				MddGraph = toZetaMdd.ConvertedMdd,
				MicroMddRoot = toZetaMdd.ConvertedRoot,
				ProgressReporter = !silent ? progressReporter.GetNew("Symbolic Block Generator") : new NullProgressReporter("Symbolic Block Generator")
			};

			return algorithm;
		}

		/// <summary>
		/// Reads toEddSparse and the local state transitions, so the symbolic sparse preparation
		/// must have run first.
		/// </summary>
		private EddSparseGeneratorMatrixComposerAlgorithm InitializeEddSparseGeneratorMatrixComposerAlgorithm(IBufferProvider bufferProvider, ITransitionRateProvider<double> rateProvider, bool silent = false)
		{
			// ReSharper disable ExceptionNotDocumented
			EddSparseGeneratorMatrixComposerAlgorithm algorithm = new EddSparseGeneratorMatrixComposerAlgorithm
			{
				TransitionRateProvider = rateProvider,
				StateSpace = toEddSparse.StateSpace,
				LocalStateTransitions = symbolicStateSpaceAlgorithm.LocalStateTransitions,
				OutputBufferProvider = bufferProvider,
				ProgressReporter = !silent ? progressReporter.GetNew("Symbolic Sparse Generator") : new NullProgressReporter("Symbolic Sparse Generator"),
				CancellationToken = token
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Builds the EDD over the full converted MDD, for the sparse path.
		/// </summary>
		private LexicographicIndexMapEddBuilder InitializeLexicographicIndexMapEddBuilder(MddConverterAlgorithm toZetaMdd, bool silent = false)
		{
			// ReSharper disable ExceptionNotDocumented
			LexicographicIndexMapEddBuilder algorithm = new LexicographicIndexMapEddBuilder
			{
				MddToConvert = toZetaMdd.ConvertedMdd,
				RootToConvert = toZetaMdd.ConvertedRoot,
				ProgressReporter = !silent ? progressReporter.GetNew("EDD Converter") : new NullProgressReporter("EDD Converter"),
				CancellationToken = token
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Builds the EDD over the macro-level MDD found by the macro state finder, for the block
		/// path.
		/// </summary>
		private LexicographicIndexMapEddBuilder InitializeLexicographicIndexMapEddBuilder(MddMacroStateFinder macroStateFinder, bool silent = false)
		{
			// ReSharper disable ExceptionNotDocumented
			LexicographicIndexMapEddBuilder algorithm = new LexicographicIndexMapEddBuilder
			{
				MddToConvert = macroStateFinder.MddGraph,
				RootToConvert = macroStateFinder.MacroMddRoot,
				ProgressReporter = !silent ? progressReporter.GetNew("EDD Converter") : new NullProgressReporter("EDD Converter"),
				CancellationToken = token
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Converts the MDD produced by symbolic exploration. The CTL evaluator also gets its own
		/// silent instance.
		/// </summary>
		private MddConverterAlgorithm InitializeMddConverterAlgorithm(bool silent = false)
		{
			// ReSharper disable ExceptionNotDocumented
			MddConverterAlgorithm algorithm = new MddConverterAlgorithm
			{
				PetriToolMdd = symbolicStateSpaceAlgorithm.Mdd,
				ProgressReporter = !silent ? progressReporter.GetNew("MDD Converter") : new NullProgressReporter("MDD Converter"),
				CancellationToken = token
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		private SymbolicStateSpaceExplorationAlgorithm InitializeSymbolicStateSpaceExplorationAlgorithm(bool silent = false)
		{
			// ReSharper disable ExceptionNotDocumented
			SymbolicStateSpaceExplorationAlgorithm algorithm = new SymbolicStateSpaceExplorationAlgorithm
			{
				PetriNet = welsatroPetriNet,
				Partitions = analysisConfiguration.Partitions,
				ProgressReporter = !silent ? progressReporter.GetNew("Symbolic State Space") : new NullProgressReporter("Symbolic State Space"),
				CancellationToken = token
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Reads the explicit exploration result and the macro search result, so both must exist
		/// before this helper is called.
		/// </summary>
		private BlockKroneckerGeneratorMatrixComposerAlgorithm InitializeBlockKroneckerGeneratorMatrixComposerAlgorithm(IBufferProvider bufferProvider, ITransitionRateProvider<double> rateProvider, bool silent = false)
		{
			// ReSharper disable ExceptionNotDocumented
			BlockKroneckerGeneratorMatrixComposerAlgorithm algorithm = new BlockKroneckerGeneratorMatrixComposerAlgorithm
			{
				TransitionRateProvider = rateProvider,
				ModelStateSpace = explicitStateSpaceAlgorithm.ModelStateSpace,
				ComponentStateSpaces = explicitStateSpaceAlgorithm.ComponentStateSpaces,
				ComponentMacroMappings = macroSearchAlgorithm.ComponentMacroMappings,
				MacroStateSpaceIndexer = macroSearchAlgorithm.MacroStateSpaceIndexer,
				MacroStateSpaceReachability = macroSearchAlgorithm.MacroStateSpaceReachability,
				OutputBufferProvider = bufferProvider,
				ProgressReporter = !silent ? progressReporter.GetNew("Explicit Block-Kronecker Generator") : new NullProgressReporter("Explicit Block-Kronecker Generator"),
				CancellationToken = token
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Explores the converted net with the converter's partitions.
		/// </summary>
		private StateSpaceExplorationAlgorithm InitializeExplicitStateSpaceAlgorithm(bool silent = false)
		{
			// ReSharper disable ExceptionNotDocumented
			StateSpaceExplorationAlgorithm algorithm = new StateSpaceExplorationAlgorithm
			{
				PetriNet = petriNet,
				PlacePartitions = partitions,
				ProgressReporter = !silent ? progressReporter.GetNew("Explicit State Space") : new NullProgressReporter("Explicit State Space"),
				CancellationToken = token
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// CreateDenseMatrix is true only for GeneratorType.Dense; otherwise the composer is told
		/// to build a sparse matrix.
		/// </summary>
		private ExplicitGeneratorMatrixComposerAlgorithm InitializeExplicitGeneratorMatrixComposerAlgorithm(IBufferProvider bufferProvider, ITransitionRateProvider<double> rateProvider, bool silent = false)
		{
			// ReSharper disable ExceptionNotDocumented
			ExplicitGeneratorMatrixComposerAlgorithm algorithm = new ExplicitGeneratorMatrixComposerAlgorithm
			{
				TransitionRateProvider = rateProvider,
				ModelStateSpace = explicitStateSpaceAlgorithm.ModelStateSpace,
				CreateDenseMatrix = analysisConfiguration.GeneratorType == GeneratorType.Dense,
				OutputBufferProvider = bufferProvider,
				ProgressReporter = !silent ? progressReporter.GetNew("Explicit Matrix Generator") : new NullProgressReporter("Explicit Matrix Generator"),
				CancellationToken = token
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Works on the model state space together with the per-component state spaces of the
		/// explicit exploration.
		/// </summary>
		private MacroStateSearchAlgorithm InitializeMacroStateSearchAlgorithm(bool silent = false)
		{
			// ReSharper disable ExceptionNotDocumented
			MacroStateSearchAlgorithm algorithm = new MacroStateSearchAlgorithm
			{
				ModelStateSpace = explicitStateSpaceAlgorithm.ModelStateSpace,
				ComponentStateSpaces = explicitStateSpaceAlgorithm.ComponentStateSpaces,
				ProgressReporter = !silent ? progressReporter.GetNew("Explicit Macro States") : new NullProgressReporter("Explicit Macro States"),
				CancellationToken = token
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// TR-BDF2 needs TransientTime and Tolerance, which the callers check first; its inner
		/// linear solver comes from InnerAlgorithmType.
		/// </summary>
		private TrBdf2 InitializeTrbdf2(IBufferProvider bufferProvider, bool silent = false)
		{
			// ReSharper disable ExceptionNotDocumented
			// ReSharper disable PossibleInvalidOperationException
			TrBdf2 algorithm = new TrBdf2
			{
				CancellationToken = token,
				GeneratorMatrix = generatorMatrix,
				Time = (double)analysisConfiguration.TransientTime,
				Tolerance = (double)analysisConfiguration.Tolerance,
				BufferProviderFactory = globalBufferProviderFactory,
				InnerLinearEquationSolver = InitializeInnerLinearEquationSolver(bufferProvider, "TR-BDF2"),
				ProgressReporter = !silent ? progressReporter.GetNew("TR-BDF2") : new NullProgressReporter("TR-BDF2")
			};

			// The initial distribution is a provider vector shaped like the generator. Element 0
			// is then set to 1.0, placing the starting probability on the first state.
			algorithm.InitialDistribution = bufferProvider.GetLeftCompatibleVector(generatorMatrix);

			// ReSharper restore PossibleInvalidOperationException

			algorithm.InitialDistribution[0] = 1.0;

			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// accumulate selects accumulated probabilities. The initial distribution is set up in the
		/// same way as for TR-BDF2.
		/// </summary>
		private Uniformization InitializeUniformization(IBufferProvider bufferProvider, bool accumulate, bool silent = false)
		{
			// ReSharper disable ExceptionNotDocumented
			// ReSharper disable PossibleInvalidOperationException
			Uniformization algorithm = new Uniformization
			{
				CancellationToken = token,
				GeneratorMatrix = generatorMatrix,
				Time = (double)analysisConfiguration.TransientTime,
				Tolerance = (double)analysisConfiguration.Tolerance,
				IsAccumulated = accumulate,
				BufferProviderFactory = globalBufferProviderFactory,
				ProgressReporter = !silent ? progressReporter.GetNew("Uniformization") : new NullProgressReporter("Uniformization")
			};

			algorithm.InitialDistribution = bufferProvider.GetLeftCompatibleVector(generatorMatrix);

			// ReSharper restore PossibleInvalidOperationException

			algorithm.InitialDistribution[0] = 1.0;

			return algorithm;
		}

		private GroupJacobiIteration InitializeGroupJacobiIteration(IBufferProvider bufferProvider, bool silent = false)
		{
			// Group Jacobi gets its own buffer provider factory. Its inner solvers are created on
			// demand by a factory that captures bufferProvider.
			GroupJacobiIteration algorithm = new GroupJacobiIteration
			{
				BufferProviderFactory = new DisposingBufferProviderFactory(),
				InnerLinearEquationSolverFactory = Factory.Func(() => InitializeInnerLinearEquationSolver(bufferProvider, "Jacobi")),
				Matrix = generatorMatrix,
				RightVector = Vectors.Constant(generatorMatrix.Rows, 0.0).Split(((IBlockMatrix<double>)generatorMatrix).ColumnBlockLengths.ToArray()),
				InitialGuess = bufferProvider.GetLeftCompatibleVector(generatorMatrix),
				// ReSharper disable ExceptionNotDocumented
				Tolerance = analysisConfiguration.Tolerance,
				MaxIterations = analysisConfiguration.MaxIterations,
				ConvergenceRequired = true,
				CancellationToken = token,
				ProgressReporter = !silent ? progressReporter.GetNew("Group Jacobi") : new NullProgressReporter("Group Jacobi")
				// ReSharper restore ExceptionNotDocumented
			};

			// The initial guess is uniform; example: 4 states give 0.25 each.
			Vectors.Set(algorithm.InitialGuess, Vectors.Constant(generatorMatrix.Rows, 1.0 / generatorMatrix.Rows));
			return algorithm;
		}

		/// <summary>
		/// The cast to IBlockMatrix throws InvalidCastException when the generator is not a block
		/// matrix. The zero right vector is split by column block lengths; example: lengths [3, 5]
		/// split a zero vector of 8 into parts of 3 and 5.
		/// </summary>
		private GroupGaussSeidelIteration InitializeGroupGaussSeidelIteration(IBufferProvider bufferProvider, ILinearEquationSolver<double> innerSolver, bool silent = false)
		{
			GroupGaussSeidelIteration algorithm = new GroupGaussSeidelIteration
			{
				BufferProviderFactory = globalBufferProviderFactory,
				InnerLinearEquationSolver = innerSolver,
				Matrix = generatorMatrix,
				RightVector = Vectors.Constant(generatorMatrix.Rows, 0.0).Split(((IBlockMatrix<double>)generatorMatrix).ColumnBlockLengths.ToArray()),
				InitialGuess = bufferProvider.GetLeftCompatibleVector(generatorMatrix),
				// ReSharper disable ExceptionNotDocumented
				Tolerance = analysisConfiguration.Tolerance,
				MaxIterations = analysisConfiguration.MaxIterations,
				ConvergenceRequired = true,
				CancellationToken = token,
				ProgressReporter = !silent ? progressReporter.GetNew("Group Gauss-Seidel") : new NullProgressReporter("Group Gauss-Seidel")
				// ReSharper restore ExceptionNotDocumented
			};

			Vectors.Set(algorithm.InitialGuess, Vectors.Constant(generatorMatrix.Rows, 1.0 / generatorMatrix.Rows));

			return algorithm;
		}

		/// <summary>
		/// As an inner solver, the right vector and initial guess are left null. As an outer
		/// solver, the right vector is zero and the guess is uniform. A separate LU decomposition
		/// stage is attached.
		/// </summary>
		private LuLinearEquationSolver InitializeLuLinearEquationSolver(IBufferProvider bufferProvider, bool inner = false, bool silent = false)
		{
			// ReSharper disable ExceptionNotDocumented
			LuLinearEquationSolver algorithm = new LuLinearEquationSolver
			{
				BufferProviderFactory = globalBufferProviderFactory,
				Matrix = generatorMatrix,
				RightVector = inner ? null : Vectors.Constant(generatorMatrix.Columns, 0.0),
				InitialGuess = inner ? null : Vectors.Set(bufferProvider.GetLeftCompatibleVector(generatorMatrix), Vectors.Constant(generatorMatrix.Rows, 1.0 / generatorMatrix.Rows)),
				CancellationToken = token,
				ProgressReporter = !silent ? progressReporter.GetNew("LU Solver") : new NullProgressReporter("LU Solver")
			};

			algorithm.LuDecompositionAlgorithm = new LuDecompositionAlgorithm
			{
				CancellationToken = token,
				ProgressReporter = !silent ? progressReporter.GetNew("LU Decomposition") : new NullProgressReporter("LU Decomposition")
			};

			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Inner use takes the inner tolerance and iteration limit and does not require
		/// convergence; outer use requires convergence.
		/// </summary>
		private PowerIteration InitializePowerIteration(IBufferProvider bufferProvider, bool inner = false, bool silent = false)
		{
			if (inner)
			{
				CheckInnerToleranceAndMaxIteration("Power");
			}
			else
			{
				CheckToleranceAndMaxIteration("Power");
			}

			// ReSharper disable ExceptionNotDocumented
			PowerIteration algorithm = new PowerIteration
			{
				BufferProviderFactory = globalBufferProviderFactory,
				Matrix = generatorMatrix,
				RightVector = inner ? null : Vectors.Constant(generatorMatrix.Columns, 0.0),
				InitialGuess = inner ? null : Vectors.Set(bufferProvider.GetLeftCompatibleVector(generatorMatrix), Vectors.Constant(generatorMatrix.Rows, 1.0 / generatorMatrix.Rows)),
				Tolerance = inner ? analysisConfiguration.InnerTolerance : analysisConfiguration.Tolerance,
				MaxIterations = inner ? analysisConfiguration.InnerMaxIterations : analysisConfiguration.MaxIterations,
				ConvergenceRequired = !inner,
				CancellationToken = token,
				ProgressReporter = !silent ? progressReporter.GetNew("Power") : new NullProgressReporter("Power")
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Same inner and outer rules as the other iterative solvers. The outer system is the
		/// normalized form of the generator.
		/// </summary>
		private JacobiIteration InitializeJacobiIteration(IBufferProvider bufferProvider, bool inner = false, bool silent = false)
		{
			if (inner)
			{
				CheckInnerToleranceAndMaxIteration("Jacobi");
			}
			else
			{
				CheckToleranceAndMaxIteration("Jacobi");
			}

			// ReSharper disable ExceptionNotDocumented
			JacobiIteration algorithm = new JacobiIteration
			{
				BufferProviderFactory = globalBufferProviderFactory
			};

			// The outer Jacobi and Gauss-Seidel solvers work on ToNormalizedLinearSystem of the
			// generator instead of the raw generator.
			algorithm.Matrix = inner ? null : generatorMatrix.ToNormalizedLinearSystem();
			// The right vector is Vectors.Identity with length Columns and index Columns - 1, used
			// together with the normalized system above.
			algorithm.RightVector = inner ? null : Vectors.Identity(generatorMatrix.Columns, generatorMatrix.Columns - 1);
			algorithm.InitialGuess = inner ? null : Vectors.Set(bufferProvider.GetLeftCompatibleVector(generatorMatrix), Vectors.Constant(generatorMatrix.Rows, 1.0 / generatorMatrix.Rows));

			algorithm.Tolerance = inner ? analysisConfiguration.InnerTolerance : analysisConfiguration.Tolerance;
			algorithm.MaxIterations = inner ? analysisConfiguration.InnerMaxIterations : analysisConfiguration.MaxIterations;
			algorithm.ConvergenceRequired = !inner;
			algorithm.ProgressReporter = !silent ? progressReporter.GetNew("Jacobi") : new NullProgressReporter("Jacobi");
			algorithm.CancellationToken = token;
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Follows the Jacobi setup: normalized system, same right vector and uniform initial guess
		/// for outer use.
		/// </summary>
		private GaussSeidelIteration InitializeGaussSeidelIteration(IBufferProvider bufferProvider, bool inner = false, bool silent = false)
		{
			if (inner)
			{
				CheckInnerToleranceAndMaxIteration("Gauss-Seidel");
			}
			else
			{
				CheckToleranceAndMaxIteration("Gauss-Seidel");
			}

			// ReSharper disable ExceptionNotDocumented
			GaussSeidelIteration algorithm = new GaussSeidelIteration
			{
				Matrix = inner ? null : generatorMatrix.ToNormalizedLinearSystem(),
				RightVector = inner ? null : Vectors.Identity(generatorMatrix.Columns, generatorMatrix.Columns - 1),
				InitialGuess = inner ? null : Vectors.Set(bufferProvider.GetLeftCompatibleVector(generatorMatrix), Vectors.Constant(generatorMatrix.Rows, 1.0 / generatorMatrix.Rows)),
				Tolerance = inner ? analysisConfiguration.InnerTolerance : analysisConfiguration.Tolerance,
				MaxIterations = inner ? analysisConfiguration.InnerMaxIterations : analysisConfiguration.MaxIterations,
				ConvergenceRequired = !inner,
				ProgressReporter = !silent ? progressReporter.GetNew("Gauss-Seidel") : new NullProgressReporter("Gauss-Seidel"),
				CancellationToken = token
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Works on the raw generator with a zero right vector and a uniform initial guess when
		/// used as the outer solver.
		/// </summary>
		private BicgstabIteration InitializeBicgstabIteration(IBufferProvider bufferProvider, bool inner = false, bool silent = false)
		{
			if (inner)
			{
				CheckInnerToleranceAndMaxIteration("BiCGSTAB");
			}
			else
			{
				CheckToleranceAndMaxIteration("BiCGSTAB");
			}

			// ReSharper disable ExceptionNotDocumented
			BicgstabIteration algorithm = new BicgstabIteration
			{
				Matrix = inner ? null : generatorMatrix,
				BufferProviderFactory = globalBufferProviderFactory,
				InitialGuess = inner ? null : Vectors.Set(bufferProvider.GetLeftCompatibleVector(generatorMatrix), Vectors.Constant(generatorMatrix.Rows, 1.0 / generatorMatrix.Rows)),
				RightVector = inner ? null : Vectors.Constant(generatorMatrix.Columns, 0.0),
				Tolerance = inner ? analysisConfiguration.InnerTolerance : analysisConfiguration.Tolerance,
				MaxIterations = inner ? analysisConfiguration.InnerMaxIterations : analysisConfiguration.MaxIterations,
				ConvergenceRequired = !inner,
				ProgressReporter = !silent ? progressReporter.GetNew("BiCGSTAB") : new NullProgressReporter("BiCGSTAB"),
				CancellationToken = token
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Besides the stopping criteria, it needs a shadow space size and a minimizer degree,
		/// taken from the inner or outer settings. It uses a silent inner LU solver.
		/// </summary>
		private GBicgstabIteration InitializeGBicgstabIteration(IBufferProvider bufferProvider, bool inner = false, bool silent = false)
		{
			if (inner)
			{
				CheckInnerToleranceAndMaxIteration("GBiCGSTAB");
			}
			else
			{
				CheckToleranceAndMaxIteration("GBiCGSTAB");
			}

			// ReSharper disable PossibleInvalidOperationException
			if (inner ? analysisConfiguration.InnerShadowSpaceSize == null : analysisConfiguration.ShadowSpaceSize == null)
			{
				throw new InvalidOperationException("No shadow space size is provided for the GBiCGSTAB algorithm");
			}

			if (inner ? analysisConfiguration.InnerMinimizerDegree == null : analysisConfiguration.MinimizerDegree == null)
			{
				throw new InvalidOperationException("No minimizer polynomial degree is provided for the GBiCGSTAB algorithm");
			}

			GBicgstabIteration algorithm = new GBicgstabIteration
			{
				Matrix = inner ? null : generatorMatrix,
				BufferProviderFactory = globalBufferProviderFactory,
				InnerSolver = InitializeLuLinearEquationSolver(bufferProvider, true, true),
				InitialGuess = inner ? null : Vectors.Set(bufferProvider.GetLeftCompatibleVector(generatorMatrix), Vectors.Constant(generatorMatrix.Rows, 1.0 / generatorMatrix.Rows)),
				RightVector = inner ? null : Vectors.Constant(generatorMatrix.Columns, 0.0),
				ShadowSpaceSize = (int)(inner ? analysisConfiguration.InnerShadowSpaceSize : analysisConfiguration.ShadowSpaceSize),
				MinimizerDegree = (int)(inner ? analysisConfiguration.InnerMinimizerDegree : analysisConfiguration.MinimizerDegree),
				Tolerance = inner ? analysisConfiguration.InnerTolerance : analysisConfiguration.Tolerance,
				MaxIterations = inner ? analysisConfiguration.InnerMaxIterations : analysisConfiguration.MaxIterations,
				ConvergenceRequired = !inner,
				ProgressReporter = !silent ? progressReporter.GetNew("GBiCGSTAB") : new NullProgressReporter("GBiCGSTAB"),
				CancellationToken = token
			};
			// ReSharper restore PossibleInvalidOperationException

			return algorithm;
		}

		/// <summary>
		/// Has the same requirements as GBiCGSTAB: stopping criteria, shadow space size, minimizer
		/// degree and an inner LU solver.
		/// </summary>
		private IdrStabIteration InitializeIdrStabIteration(IBufferProvider bufferProvider, bool inner = false, bool silent = false)
		{
			if (inner)
			{
				CheckInnerToleranceAndMaxIteration("IDRSTAB");
			}
			else
			{
				CheckToleranceAndMaxIteration("IDRSTAB");
			}

			// ReSharper disable PossibleInvalidOperationException
			if (inner ? analysisConfiguration.InnerShadowSpaceSize == null : analysisConfiguration.ShadowSpaceSize == null)
			{
				throw new InvalidOperationException("No shadow space size is provided for the IDRSTAB algorithm");
			}

			if (inner ? analysisConfiguration.InnerMinimizerDegree == null : analysisConfiguration.MinimizerDegree == null)
			{
				throw new InvalidOperationException("No minimizer polynomial degree is provided for the IDRSTAB algorithm");
			}

			IdrStabIteration algorithm = new IdrStabIteration
			{
				Matrix = inner ? null : generatorMatrix,
				BufferProviderFactory = globalBufferProviderFactory,
				InnerSolver = InitializeLuLinearEquationSolver(bufferProvider, true, true),
				InitialGuess = inner ? null : Vectors.Set(bufferProvider.GetLeftCompatibleVector(generatorMatrix), Vectors.Constant(generatorMatrix.Rows, 1.0 / generatorMatrix.Rows)),
				RightVector = inner ? null : Vectors.Constant(generatorMatrix.Columns, 0.0),
				ShadowSpaceSize = (int)(inner ? analysisConfiguration.InnerShadowSpaceSize : analysisConfiguration.ShadowSpaceSize),
				MinimizerDegree = (int)(inner ? analysisConfiguration.InnerMinimizerDegree : analysisConfiguration.MinimizerDegree),
				Tolerance = inner ? analysisConfiguration.InnerTolerance : analysisConfiguration.Tolerance,
				MaxIterations = inner ? analysisConfiguration.InnerMaxIterations : analysisConfiguration.MaxIterations,
				ConvergenceRequired = !inner,
				ProgressReporter = !silent ? progressReporter.GetNew("IDRSTAB") : new NullProgressReporter("IDRSTAB"),
				CancellationToken = token
			};
			// ReSharper restore PossibleInvalidOperationException

			return algorithm;
		}

		/// <summary>
		/// Needs zetaMddGraph and the exploration's KM groups and MDD, so it is built only after
		/// the symbolic generator stage.
		/// </summary>
		private EvaluateCtlExpressionAlgorithm InitializeEvaluateCtlExpressionAlgorithm()
		{
			// ReSharper disable ExceptionNotDocumented
			EvaluateCtlExpressionAlgorithm algorithm = new EvaluateCtlExpressionAlgorithm
			{
				PetriToolKmGroups = symbolicStateSpaceAlgorithm.KmGroups,
				TargetMddGraph = zetaMddGraph,
				PetriToolStateSpaceMdd = symbolicStateSpaceAlgorithm.Mdd,
				ProgressReporter = progressReporter.GetNew("Evaluate CTL"),
				PetriNet = welsatroPetriNet,
				CancellationToken = token,
				MddConverterAlgorithm = InitializeMddConverterAlgorithm(true)
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// The HashSet merges the instantaneous and accumulated event configurations, so an object
		/// in both lists is cached once. Sensitivities are passed only in a main run.
		/// </summary>
		private CreateEventCtlMddsAndExpressionsAlgorithm InitializeCreateEventCtlMddsAndExpressionsAlgorithm(EvaluateCtlExpressionAlgorithm evaluateCtlExpressionAlgorithm)
		{
			// ReSharper disable ExceptionNotDocumented
			HashSet<EventBasedRewardConfiguration> rewardConfigurations = new HashSet<EventBasedRewardConfiguration>(instantaneousEventBasedRewardConfigurations);
			rewardConfigurations.UnionWith(accumulatedEventBasedRewardConfigurations);

			CreateEventCtlMddsAndExpressionsAlgorithm algorithm = new CreateEventCtlMddsAndExpressionsAlgorithm
			{
				ProgressReporter = progressReporter.GetNew("Expression Cache"),
				CancellationToken = token,
				LocalMarkings = localMarkings,
				PetriNet = petriNet,
				VariableValues = variableValues,
				EvaluateCtlExpressionAlgorithm = evaluateCtlExpressionAlgorithm,
				EventBasedRewardConfigurations = rewardConfigurations.ToList(),
				SensitivitiesForRewards = finiteDifferenceWorkflow ? null : sensitivitiesForRewards
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// The state cache is built from the merged instantaneous and accumulated state
		/// configurations, with the same sensitivity rule as the event cache.
		/// </summary>
		private CreateStateCtlMddsAndExpressionsAlgorithm InitializeCreateStateCtlMddsAndExpressionsAlgorithm(EvaluateCtlExpressionAlgorithm evaluateCtlExpressionAlgorithm)
		{
			// ReSharper disable ExceptionNotDocumented
			HashSet<StateBasedRewardConfiguration> rewardConfigurations = new HashSet<StateBasedRewardConfiguration>(instantaneousStateBasedRewardConfigurations);
			rewardConfigurations.UnionWith(accumulatedStateBasedRewardConfigurations);

			CreateStateCtlMddsAndExpressionsAlgorithm algorithm = new CreateStateCtlMddsAndExpressionsAlgorithm
			{
				ProgressReporter = progressReporter.GetNew("Expression Cache"),
				CancellationToken = token,
				LocalMarkings = localMarkings,
				PetriNet = petriNet,
				VariableValues = variableValues,
				EvaluateCtlExpressionAlgorithm = evaluateCtlExpressionAlgorithm,
				StateBasedRewardConfigurations = rewardConfigurations.ToList(),
				SensitivitiesForRewards = finiteDifferenceWorkflow ? null : sensitivitiesForRewards
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

        /// <summary>
        /// Evaluates event rewards on symbolicStateSpace using the event cache. It uses no rate
        /// providers.
        /// </summary>
        private EventRewardCalculationFromSymbolicStateSpaceAlgorithm IntializeSymbolicEventRewardCalculationAlgorithm()
        {
            // ReSharper disable ExceptionNotDocumented
            EventRewardCalculationFromSymbolicStateSpaceAlgorithm algorithm = new EventRewardCalculationFromSymbolicStateSpaceAlgorithm
            {
                TransitionIdAndIndexMapping = transitionInfo,
                ProgressReporter = progressReporter.GetNew("Symbolic Event Reward"),
                Cache = eventMddAndExpressionCache,
                CancellationToken = token,
                SymbolicStateSpace = symbolicStateSpace,
                LocalStateTransitions = symbolicStateSpaceAlgorithm.LocalStateTransitions
            };
            // ReSharper restore ExceptionNotDocumented

            return algorithm;
        }

		/// <summary>
		/// Evaluates state rewards on symbolicStateSpace using the state cache. It takes the rate
		/// and derivative providers so it can produce reward derivatives.
		/// </summary>
		private StateRewardCalculationFromSymbolicStateSpaceAlgorithm IntializeSymbolicStateRewardCalculationAlgorithm()
		{
			// ReSharper disable ExceptionNotDocumented
			StateRewardCalculationFromSymbolicStateSpaceAlgorithm algorithm = new StateRewardCalculationFromSymbolicStateSpaceAlgorithm
			{
				TransitionRateProvider = transitionRateProvider,
				DerivateTransitionRateProviders = derivateRateProviders,
				TransitionIdAndIndexMapping = transitionInfo,
				ProgressReporter = progressReporter.GetNew("Symbolic State Reward"),
				Cache = stateMddAndExpressionCache,
                CancellationToken = token,
				SymbolicStateSpace = symbolicStateSpace,
				LocalStateTransitions = symbolicStateSpaceAlgorithm.LocalStateTransitions
            };
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Receives the InstantaneousRewards and AccumulatedRewards dictionaries themselves
		/// together with variableValues, so it is created after both dictionaries are filled.
		/// </summary>
		private ComplexRewardCalculationAlgorithm InitializeComplexRewardCalculationAlgorithm()
		{
			// ReSharper disable ExceptionNotDocumented
			ComplexRewardCalculationAlgorithm algorithm = new ComplexRewardCalculationAlgorithm
			{
				ProgressReporter = progressReporter.GetNew("Complex Reward"),
				AccumulatedRewardValues = AccumulatedRewards,
				InstantaneousRewardValues = InstantaneousRewards,
				VariableValues = variableValues,
				CancellationToken = token
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// When the exploration has no component state spaces, the local transitions fall back to a
		/// one-element array holding the model state space.
		/// </summary>
		private ExplicitRewardCalculationAlgorithm InitializeExplicitRewardCalculationAlgorithm()
		{
            // ReSharper disable ExceptionNotDocumented
            ExplicitRewardCalculationAlgorithm algorithm = new ExplicitRewardCalculationAlgorithm
			{
				IncidenceMatrix = incidenceMatrix,
				StateSpaceIterator = explicitStateSpaceIterator,
				LocalMarkings = localMarkings,
				PlaceIdAndIndexMapping = placeInfo,
				TransitionIdAndIndexMapping = transitionInfo,
				TransitionRateProvider = transitionRateProvider,
				DerivateTransitionRateProviders = derivateRateProviders,
				StateTransitions = new ExplicitLocalStateTransitions(explicitStateSpaceAlgorithm.ComponentStateSpaces ?? new StateSpaceGraph[] { explicitStateSpaceAlgorithm.ModelStateSpace }),
				ProgressReporter = progressReporter.GetNew("Explicit Reward"),
				CancellationToken = token
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Evaluates each state reward on inputVector with a single reused algorithm, choosing the
		/// symbolic or explicit variant by StateSpaceType. A failing reward is logged and left out
		/// of resultDictionary.
		/// </summary>
		private void CalculateStateRewards(IVector<double> inputVector, Dictionary<string, double> resultDictionary, List<StateBasedRewardConfiguration> currentRewardConfigurations, Dictionary<string, Dictionary<string, double>> rewardDerivates)
		{
			// ReSharper disable ExceptionNotDocumented
			if (analysisConfiguration.StateSpaceType == StateSpaceType.Symbolic)
			{
				StateRewardCalculationFromSymbolicStateSpaceAlgorithm stateRewardCalculationFromStateSpaceWithManyStopwatch = IntializeSymbolicStateRewardCalculationAlgorithm();

				stateRewardCalculationFromStateSpaceWithManyStopwatch.InputVector = inputVector;

				foreach (StateBasedRewardConfiguration rewardConfiguration in currentRewardConfigurations)
				{
					// Derivatives are requested only when a derivative dictionary is passed and
					// the reward has sensitivity parameters; otherwise SensitivityVariables is
					// reset so a previous reward's setting does not carry over.
					if (rewardDerivates != null && sensitivitiesForRewards.ContainsKey(rewardConfiguration.ConfigurationName))
					{
						stateRewardCalculationFromStateSpaceWithManyStopwatch.SensitivityVariables = sensitivitiesForRewards[rewardConfiguration.ConfigurationName];
					}
					else
					{
						stateRewardCalculationFromStateSpaceWithManyStopwatch.SensitivityVariables = null;
					}

					stateRewardCalculationFromStateSpaceWithManyStopwatch.RewardConfiguration = rewardConfiguration;

					try
					{
						ExecuteAlgorithm(stateRewardCalculationFromStateSpaceWithManyStopwatch);

						// Dictionary.Add throws on a duplicate reward name. The catch below logs
						// it, and any value already stored is kept.
						resultDictionary.Add(rewardConfiguration.ConfigurationName, stateRewardCalculationFromStateSpaceWithManyStopwatch.Reward);

						if (rewardDerivates != null)
						{
							foreach (KeyValuePair<string, double> v in stateRewardCalculationFromStateSpaceWithManyStopwatch.RewardDerivates)
							{
								// Each derivative overwrites any earlier value stored for the same
								// reward and parameter.
								rewardDerivates[rewardConfiguration.ConfigurationName][v.Key] = v.Value;
							}
						}
					}
					catch (Exception e)
					{
						// Logs the stack trace and continues with the next reward.
						progressReporter.ReportMessage(ReportMessageLevel.Failure, "Error: {0}", e.StackTrace);
						progressReporter.ReportMessage(ReportMessageLevel.Info);
					}
				}
			}
			else
			{
				// The explicit branch repeats the symbolic steps with
				// ExplicitRewardCalculationAlgorithm.
				ExplicitRewardCalculationAlgorithm stateRewardCalculationFromStateSpaceWithManyStopwatch = InitializeExplicitRewardCalculationAlgorithm();

				stateRewardCalculationFromStateSpaceWithManyStopwatch.InputVector = inputVector;

				foreach (StateBasedRewardConfiguration rewardConfiguration in currentRewardConfigurations)
				{
					if (rewardDerivates != null && sensitivitiesForRewards.ContainsKey(rewardConfiguration.ConfigurationName))
					{
						stateRewardCalculationFromStateSpaceWithManyStopwatch.SensitivityVariables = sensitivitiesForRewards[rewardConfiguration.ConfigurationName];
					}
					else
					{
						stateRewardCalculationFromStateSpaceWithManyStopwatch.SensitivityVariables = null;
					}

					stateRewardCalculationFromStateSpaceWithManyStopwatch.RewardConfiguration = rewardConfiguration;

					try
					{
						ExecuteAlgorithm(stateRewardCalculationFromStateSpaceWithManyStopwatch);

						resultDictionary.Add(rewardConfiguration.ConfigurationName, stateRewardCalculationFromStateSpaceWithManyStopwatch.Reward);

						if (rewardDerivates != null)
						{
							foreach (KeyValuePair<string, double> v in stateRewardCalculationFromStateSpaceWithManyStopwatch.RewardDerivates)
							{
								rewardDerivates[rewardConfiguration.ConfigurationName][v.Key] = v.Value;
							}
						}
					}
					catch (Exception e)
					{
						progressReporter.ReportMessage(ReportMessageLevel.Failure, "Error: {0}", e.StackTrace);
						progressReporter.ReportMessage(ReportMessageLevel.Info);
					}
				}
			}
			// ReSharper restore ExceptionNotDocumented
		}

		/// <summary>
		/// Event rewards are evaluated only symbolically here; Run reports the explicit case as a
		/// warning before reaching this method.
		/// </summary>
		private void CalculateEventRewards(IVector<double> inputVector, Dictionary<string, double> resultDictionary, List<EventBasedRewardConfiguration> currentRewardConfigurations, Dictionary<string, Dictionary<string, double>> rewardDerivates)
		{
			// ReSharper disable ExceptionNotDocumented
            EventRewardCalculationFromSymbolicStateSpaceAlgorithm eventRewardCalculationFromStateSpaceWithManyStopwatch = IntializeSymbolicEventRewardCalculationAlgorithm();

			eventRewardCalculationFromStateSpaceWithManyStopwatch.InputVector = inputVector;

			foreach (EventBasedRewardConfiguration rewardConfiguration in currentRewardConfigurations)
			{
				if (rewardDerivates != null && sensitivitiesForRewards.ContainsKey(rewardConfiguration.ConfigurationName))
				{
					eventRewardCalculationFromStateSpaceWithManyStopwatch.SensitivityVariables = sensitivitiesForRewards[rewardConfiguration.ConfigurationName];
				}
				else
				{
					eventRewardCalculationFromStateSpaceWithManyStopwatch.SensitivityVariables = null;
				}

				eventRewardCalculationFromStateSpaceWithManyStopwatch.EventRewardConfiguration = rewardConfiguration;

				try
				{
					ExecuteAlgorithm(eventRewardCalculationFromStateSpaceWithManyStopwatch);

					// Same duplicate and failure handling as for state rewards: the failure is
					// logged and the loop continues.
					resultDictionary.Add(rewardConfiguration.ConfigurationName, eventRewardCalculationFromStateSpaceWithManyStopwatch.Reward);

					if (rewardDerivates != null)
					{
						foreach (var v in eventRewardCalculationFromStateSpaceWithManyStopwatch.RewardDerivates)
						{
							rewardDerivates[rewardConfiguration.ConfigurationName][v.Key] = v.Value;
						}
					}
				}
				catch (Exception e)
				{
					progressReporter.ReportMessage(ReportMessageLevel.Failure, "Error: {0}", e.StackTrace);
					progressReporter.ReportMessage(ReportMessageLevel.Info);
				}
			}
			// ReSharper restore ExceptionNotDocumented
		}

		/// <summary>
		/// Uses a silent outer solver on the sensitivity provider, together with the main generator
		/// and probabilityVector. It must therefore run before probabilityVector is handed back.
		/// </summary>
		private InstantaneousSteadyStateRewardSensitivityAlgorithm InitializeInstantaneousSteadyStateRewardSensitivityAlgorithm(IBufferProvider sensitivityBufferProvider, IMatrix<double> derivedGeneratorMatrix)
		{
			// ReSharper disable ExceptionNotDocumented
			InstantaneousSteadyStateRewardSensitivityAlgorithm algorithm = new InstantaneousSteadyStateRewardSensitivityAlgorithm
			{
				ProgressReporter = progressReporter.GetNew("Sensitivity"),
				CancellationToken = token,
				BufferProviderFactory = globalBufferProviderFactory,
				BufferProvider = sensitivityBufferProvider,
				DerivedGeneratorMatrix = derivedGeneratorMatrix,
				GeneratorMatrix = generatorMatrix,
				StateProbabilityVector = probabilityVector,
				LinearEquationSolver = InitializeOuterLinearEquationSolver(sensitivityBufferProvider, true)
			};
			// ReSharper restore ExceptionNotDocumented

			return algorithm;
		}

		/// <summary>
		/// Throws only when both tolerance and maximum iterations are missing; either one alone is
		/// enough.
		/// </summary>
		private void CheckToleranceAndMaxIteration(string algorithm)
		{
			if (analysisConfiguration.Tolerance == null && analysisConfiguration.MaxIterations == null)
			{
				throw new InvalidOperationException("Neither tolerance nor maximum iteration number is provided for the " + algorithm + " algorithm");
			}
		}

		/// <summary>
		/// Applies the same rule to the inner settings.
		/// </summary>
		private void CheckInnerToleranceAndMaxIteration(string algorithm)
		{
			if (analysisConfiguration.InnerTolerance == null && analysisConfiguration.InnerMaxIterations == null)
			{
				throw new InvalidOperationException("Neither tolerance nor maximum iteration number is provided for the " + algorithm + " inner algorithm");
			}
		}

		/// <summary>
		/// Success path: it logs peak memory, stores summaries and stops the stopwatch, then
		/// notifies the observer and marks the run successful.
		/// </summary>
		private void ReportCompletion()
		{
			// ReSharper disable ExceptionNotDocumented
			progressReporter.ReportMessage(ReportMessageLevel.Info, "Peak memory: {0}", Process.GetCurrentProcess().PeakWorkingSet64);
			TimeData.Summary = stopwatch.ElapsedMilliseconds;
			MemoryData.Summary = Process.GetCurrentProcess().PeakWorkingSet64;
			progressReporter.ReportMessage(ReportMessageLevel.Info);
			progressReporter.ReportCompletion(TimeData.Summary);
			// ReSharper restore ExceptionNotDocumented
			// ReSharper disable once ExceptionNotDocumented
			stopwatch.Stop();

			// "End" reaches the observer before WorkflowFinished, and after the stopwatch has
			// stopped.
			NotifyObserver("End");

			IsRunning = false;
			IsSuccessful = true;
			CompletionTimeInMilliseconds = stopwatch.ElapsedMilliseconds;

			if (WorkflowObserver != null)
			{
				WorkflowObserver.WorkflowFinished();
			}
		}
	}
}
