/*
 * Runs a Markovian analysis of a Petri net in arbitrary-precision EFloat arithmetic. It converts
 * the net, explores its state space explicitly or symbolically, composes a generator matrix,
 * solves for a steady-state or transient probability vector, and evaluates state, event,
 * accumulated and complex rewards together with parameter sensitivities. Run performs these steps
 * in order and keeps intermediate structures in fields, because later steps read what earlier ones
 * left behind. Each step is an algorithm object built by an Initialize method and executed through
 * ExecuteAlgorithm, which reports it to the optional observer. Finite-difference sensitivities
 * come from nested instances of this class. Each nested instance receives the parent's explored
 * structures, shifts one variable by minus or plus the grid size, and skips exploration.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MDDAnalysisComponent.DecDiagPackage.MDDPackage;
using MDDAnalysisComponent.Truc.Group;
using MDDAnalysisComponent.Truc.Groups;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.Markovian.Decomposition;
using WELSATRO.Analysis.Markovian.HighPrecision;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.HighPrecision;
using WELSATRO.Analysis.PetriNet.MacroStates;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.PetriNet.StateSpace;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.Observer;
using PeterO.Numbers;
using PetriNetPrecision = WELSATRO.Analysis.Common.Precision;

namespace WELSATRO.Analysis.SimpleWorkflowRunner
{
    /// <summary>
    /// One instance holds every intermediate result of its most recent Run. Calling Run again
    /// resets those fields through Init, except on finite-difference child instances, which keep
    /// the structures their parent handed them.
    /// </summary>
    public class HighPrecisionAnalysisWorkflow : IWorkflow
    {
        /// <summary>
        /// Stores the configurations and builds derived lookups; no analysis work happens here.
        /// sensitivitiesForRewards maps a reward configuration name to the set of variable names
        /// whose sensitivity is wanted. The result dictionaries are created once here. Init later
        /// clears them in place rather than replacing them, so references obtained through the
        /// public properties stay the same objects across runs.
        /// </summary>
        public HighPrecisionAnalysisWorkflow(PetriNetBase.PetriNet welsatroPetriNet, IAnalysisConfiguration analysisConfiguration,
            List<StateBasedRewardConfiguration> instantaneousStateBasedRewardConfigurations,
            List<StateBasedRewardConfiguration> accumulatedStateBasedRewardConfigurations,
            List<EventBasedRewardConfiguration> instantaneousEventBasedRewardConfigurations,
            List<EventBasedRewardConfiguration> accumulatedEventBasedRewardConfigurations,
            List<RewardBasedRewardConfiguration> rewardBasedRewardConfigurations,
            Dictionary<string, HashSet<string>> sensitivitiesForRewards, int precision, ERounding rounding,
            IProgressReporter progressReporter, IMemoryProfiler memoryProfiler, bool rethrowExceptions = false)
        {
            this.welsatroPetriNet = welsatroPetriNet;
            this.analysisConfiguration = analysisConfiguration;
            this.instantaneousStateBasedRewardConfigurations = instantaneousStateBasedRewardConfigurations;
            this.accumulatedStateBasedRewardConfigurations = accumulatedStateBasedRewardConfigurations;
            this.instantaneousEventBasedRewardConfigurations = instantaneousEventBasedRewardConfigurations;
            this.accumulatedEventBasedRewardConfigurations = accumulatedEventBasedRewardConfigurations;
            this.rewardBasedRewardConfigurations = rewardBasedRewardConfigurations;
            this.sensitivitiesForRewards = sensitivitiesForRewards;
            this.precision = precision;
            this.rounding = rounding;
            // The context is also written to the shared static PetriNetPrecision.Context, so
            // constructing any instance overwrites it. That includes the finite-difference
            // children created during Run. Those children are built with the same precision and
            // rounding, so the stored value does not change.
            precisionContext = EContext.ForPrecisionAndRounding(precision, rounding);
            PetriNetPrecision.Context = precisionContext;
            // Inverts sensitivitiesForRewards into a map from variable name to reward names. For
            // example, {R1: {a, b}, R2: {a}} becomes {a: {R1, R2}, b: {R1}}. Run iterates this
            // inverted map, so it builds one derived generator or one finite-difference pair per
            // variable rather than per reward.
            rewardsForSensitivities = new Dictionary<string, HashSet<string>>();
            foreach (var kv in sensitivitiesForRewards)
            {
                foreach (string varName in kv.Value)
                {
                    if (!rewardsForSensitivities.ContainsKey(varName))
                    {
                        rewardsForSensitivities.Add(varName, new HashSet<string>());
                    }
                    rewardsForSensitivities[varName].Add(kv.Key);
                }
            }
            this.progressReporter = progressReporter;
            this.memoryProfiler = memoryProfiler;
            this.rethrowExceptions = rethrowExceptions;
            // The stopwatch runs only inside Run. Observers receive the wrapper in WorkflowStarted
            // rather than the stopwatch itself.
            stopwatch = new Stopwatch();
            readOnlyStopWatch = new ReadOnlyStopWatch(stopwatch);
            TimeData = new ProgressData();
            MemoryData = new ProgressData();
            // One factory serves the whole run. Run makes the main buffer provider from it, each
            // symbolic-differential parameter makes its own short-lived provider from it, and most
            // solvers and the sensitivity algorithm receive the factory directly.
            globalBufferProviderFactory = new HighPrecisionBufferProviderFactory();
            // Holds the reward names that requested sensitivities. Init uses these names to
            // pre-create one inner dictionary per reward in RewardDerivates.
            sensitivityVariables = new HashSet<string>(sensitivitiesForRewards.Keys);
            InstantaneousRewards = new Dictionary<string, EFloat>();
            AccumulatedRewards = new Dictionary<string, EFloat>();
            ComplexRewards = new Dictionary<string, EFloat>();
            ParameterSensitivities = new Dictionary<string, Dictionary<string, EFloat>>();
            RewardDerivates = new Dictionary<string, Dictionary<string, EFloat>>();
        }

        /// <summary>
        /// Backed by a volatile field, so a thread polling IsRunning sees the value Run writes on
        /// another thread rather than a stale cached read.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return isRunning;
            }
            private set
            {
                isRunning = value;
            }
        }
        /// <summary>
        /// Set to true only by ReportCompletion and to false only by the two catch blocks of Run. A
        /// run that returns normally therefore reports success even when individual rewards,
        /// complex rewards or sensitivities failed and were only logged.
        /// </summary>
        public bool IsSuccessful { get; private set; }
        /// <summary>
        /// Holds "CANCELED" after a cancellation, or the exception message after any other failure.
        /// ReportCompletion does not touch it.
        /// </summary>
        public string ErrorMessage { get; private set; }
        public long CompletionTimeInMilliseconds { get; private set; }
        /// <summary>
        /// Optional; every notification in this class is guarded by a null check, so leaving it
        /// unset only silences the events.
        /// </summary>
        public IWorkflowObserver WorkflowObserver { get; set; }
        /// <summary>
        /// Assigned only when Run reaches the final result-building stage. Early terminations and
        /// failures leave whatever an earlier run stored, which is null before the first full run.
        /// </summary>
        public List<IAnalysisResult> AnalysisResults { get; private set; }
        /// <summary>
        /// Explicit runs take the count from the explored model state space, and symbolic runs take
        /// it from the solution count of the exploration MDD root. Init resets it to -1, so a run
        /// that fails before exploration leaves that value behind.
        /// </summary>
        public long NumberOfStates { get; private set; }
        public Dictionary<string, EFloat> InstantaneousRewards { get; private set; }
        public Dictionary<string, EFloat> AccumulatedRewards { get; private set; }
        public Dictionary<string, EFloat> ComplexRewards { get; private set; }
        /// <summary>
        /// Keyed first by reward configuration name, then by variable name. The reward calculators
        /// fill it during the main instantaneous pass. The symbolic-differential sensitivity step
        /// then adds each stored value to the reward evaluated on the sensitivity vector.
        /// </summary>
        private Dictionary<string, Dictionary<string, EFloat>> RewardDerivates { get; set; }
        public Dictionary<string, Dictionary<string, EFloat>> ParameterSensitivities { get; private set; }
        /// <summary>
        /// Settable, so a caller may supply its own instance. Run writes its phase readings into
        /// whichever object is current when each phase ends.
        /// </summary>
        public ProgressData TimeData { get; set; }
        public ProgressData MemoryData { get; set; }

        public IMatrix<EFloat> GeneratorMatrix
        {
            get { return generatorMatrix; }
        }

        public IVector<EFloat> ProbabilityVector
        {
            get { return probabilityVector; }
        }

        /// <summary>
        /// Resets every intermediate structure so a second Run cannot reuse the state space,
        /// generator or caches of the previous one. The result dictionaries are cleared in place
        /// rather than reallocated.
        /// </summary>
        private void Init()
        {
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
            NumberOfStates = -1L;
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
            // One empty inner dictionary is pre-created per key of sensitivitiesForRewards. The
            // reward calculators write through rewardDerivates[rewardName][variable], and the
            // indexer throws KeyNotFoundException when the outer entry is missing.
            foreach (string varName in sensitivityVariables)
            {
                RewardDerivates.Add(varName, new Dictionary<string, EFloat>());
            }
        }

        private void Dump(string label)
        {
            if (analysisConfiguration.WorkflowTermination != WorkflowTermination.RunWhole || finiteDifferenceWorkflow || !memoryProfiler.IsActive)
            {
                return;
            }
            progressReporter.ReportMessage(ReportMessageLevel.Info, "Memory dump at {0}", new object[]
            {
                stopwatch.ElapsedMilliseconds
            });
            memoryProfiler.DumpMemory(label);
        }

        /// <summary>
        /// Labels mark phase boundaries such as "BeforeStateSpace", "BeforeGenerator",
        /// "BeforeSensitivity" and "End". Nothing happens when no observer is attached.
        /// </summary>
        private void NotifyObserver(string label)
        {
            if (WorkflowObserver != null)
            {
                WorkflowObserver.PointOfInterestReached(label);
            }
        }

        /// <summary>
        /// Wraps every algorithm execution so the observer sees one start event and exactly one
        /// finish event, marked Done, Canceled or Failed. Both events are keyed by the reporter's
        /// name, which is null when the algorithm has no progress reporter. Exceptions are never
        /// absorbed here; they propagate to whichever caller wraps this call.
        /// </summary>
        private void ExecuteAlgorithm(IAlgorithm algorithm)
        {
            if (WorkflowObserver != null)
            {
                WorkflowObserver.AlgorithmStarted(algorithm.ProgressReporter?.Name);
            }
            try
            {
                algorithm.Execute();
                if (WorkflowObserver != null)
                {
                    WorkflowObserver.AlgorithmFinished(algorithm.ProgressReporter?.Name, AlgorithmResult.Done);
                }
            }
            catch (OperationCanceledException ex)
            {
                // This clause must stay before the general one. OperationCanceledException derives
                // from Exception, so listing it first is what makes a cancellation report Canceled
                // rather than Failed.
                if (WorkflowObserver != null)
                {
                    WorkflowObserver.AlgorithmFinished(algorithm.ProgressReporter?.Name, AlgorithmResult.Canceled);
                }
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
            catch (Exception ex)
            {
                if (WorkflowObserver != null)
                {
                    WorkflowObserver.AlgorithmFinished(algorithm.ProgressReporter?.Name, AlgorithmResult.Failed);
                }
                // ExceptionDispatchInfo rethrows the same exception object with its original stack
                // trace preserved, so Run's handlers see the algorithm's own failure rather than a
                // rethrow site.
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }

        /// <summary>
        /// Convenience overload that always disposes the run's buffer provider when Run finishes.
        /// The finite-difference children are started through it.
        /// </summary>
        public void Run(CancellationToken cancellationToken)
        {
            Run(cancellationToken, true);
        }

        /// <summary>
        /// When dispose is false, the buffer provider is left undisposed, so vectors and matrices
        /// handed out by it stay usable after Run returns. Every early return goes through
        /// ReportCompletion first, so IsRunning and IsSuccessful are set on all successful exits.
        /// The failure paths set IsRunning and IsSuccessful to false.
        /// </summary>
        public void Run(CancellationToken cancellationToken, bool dispose)
        {
            try
            {
                // IsRunning is set before WorkflowStarted, so an observer reacting to that event
                // already sees a running workflow.
                IsRunning = true;
                if (WorkflowObserver != null)
                {
                    WorkflowObserver.WorkflowStarted(this, readOnlyStopWatch);
                }
                // Finite-difference children skip Init because their parent fills the state-space,
                // partition and cache fields through the object initializer before calling Run.
                // Init would set all of those back to null.
                if (!finiteDifferenceWorkflow)
                {
                    Init();
                }
                // Stored in a field because every Initialize method reads it when it builds its
                // algorithm.
                token = cancellationToken;
                progressReporter.Start();
                if (!string.IsNullOrWhiteSpace(analysisConfiguration.SettingsName))
                {
                    progressReporter.ReportMessage(ReportMessageLevel.Info, "Current configuration: '{0}'...", new object[]
                    {
                        analysisConfiguration.SettingsName
                    });
                }
                progressReporter.ReportMessage(ReportMessageLevel.Info, "", new object[0]);
                stopwatch.Start();
                // Values come from the current sensitivity configuration when one is set,
                // otherwise from the net's default parameter values, and are converted from double
                // to EFloat. The dictionary feeds the net converter, the CTL expression caches and
                // the complex reward calculation.
                variableValues = ((welsatroPetriNet.CurrentSensitivityConfiguration == null) ? welsatroPetriNet.SensitivityNetParameterCollection.GetDefaultValues() : welsatroPetriNet.CurrentSensitivityConfiguration.GetValues()).ToDictionary((KeyValuePair<string, double> kv) => kv.Key, (KeyValuePair<string, double> kv) => EFloat.FromDouble(kv.Value));
                if (!finiteDifferenceWorkflow)
                {
                    // Converts the input net into the internal form at the chosen precision and
                    // resolves the configured partitions against it. Everything after this point
                    // works on the converted net and partitions, not on welsatroPetriNet.
                    HighPrecisionPetriToolNetConverterAlgorithm petriNetConverterAlgorithm = new HighPrecisionPetriToolNetConverterAlgorithm
                    {
                        ProgressReporter = progressReporter.GetNew("Net Converter"),
                        CancellationToken = token,
                        InputNet = welsatroPetriNet,
                        VariableValues = variableValues,
                        PrecisionContext = precisionContext,
                        InputPartitions = analysisConfiguration.Partitions
                    };
                    ExecuteAlgorithm(petriNetConverterAlgorithm);
                    petriNet = petriNetConverterAlgorithm.OutputNet;
                    partitions = petriNetConverterAlgorithm.OutputPartitions;
                    // Place and transition identifier lookups are built in the order of the
                    // converted net's element lists. The reward calculators use them to translate
                    // identifiers into indices.
                    placeInfo = new NamedElementsDictionary(petriNet.Places.Select((IPlace p) => p.Id).ToArray());
                    transitionInfo = new NamedElementsDictionary(petriNet.Transitions.Select((ITransition t) => t.Id).ToArray());
                    // The main rate provider is created with a null variable. The derivative
                    // providers that follow are each built for one sensitivity variable and are
                    // used only to compose that variable's derived generator.
                    transitionRateProvider = new HighPrecisionTransitionRateProvider(petriNet, null);
                    // Only variables that appear in at least one reward's sensitivity set get a
                    // provider, because the keys come from rewardsForSensitivities.
                    derivateRateProviders = rewardsForSensitivities.Keys.ToDictionary((string k) => k, (string v) => (ITransitionRateProvider<EFloat>)new HighPrecisionTransitionRateProvider(petriNet, v));
                }
                else
                {
                    // In a finite-difference child, rates come from a provider built on the input
                    // net, the perturbed variable and the signed grid size. No derivative
                    // providers exist, because a child computes no sensitivities of its own.
                    transitionRateProvider = new HighPrecisionFiniteDifferenceTransitionRateProvider(welsatroPetriNet, variable, gridSize, precisionContext);
                    derivateRateProviders = new Dictionary<string, ITransitionRateProvider<EFloat>>();
                    // Shifts the perturbed variable by the signed grid size so that the rate
                    // provider's counterpart and the reward expressions see the perturbed value.
                    // With a = 2.0 and a grid size of 0.01, the negative child evaluates at 1.99
                    // and the positive child at 2.01. The indexer throws KeyNotFoundException if
                    // the variable is missing from the values, which fails that child run.
                    variableValues[variable] += gridSize;
                }
                // Holds the elapsed milliseconds at this point. The memory readings are GC heap
                // sizes taken without forcing a collection.
                TimeData.AfterNetConverting = stopwatch.ElapsedMilliseconds;
                MemoryData.AfterNetConverting = GC.GetTotalMemory(forceFullCollection: false);
                // This provider owns the generator, the probability vectors and the other buffers
                // of the main pipeline. The finally block disposes it only when dispose is true.
                IBufferProvider bufferProvider = globalBufferProviderFactory.Make();
                try
                {
                    // OperationContext.Default is shared by the whole process, so it is cleared
                    // before exploration. The generator and analysis phases later switch it to
                    // their own configured types.
                    SetOperationConfiguration(null);
                    if (analysisConfiguration.StateSpaceType == StateSpaceType.Explicit)
                    {
                        // Children reuse the parent's explicit state space, incidence matrix,
                        // local markings and NumberOfStates, so exploration runs only in the
                        // top-level workflow.
                        if (!finiteDifferenceWorkflow)
                        {
                            NotifyObserver("BeforeStateSpace");
                            explicitStateSpaceAlgorithm = InitializeExplicitStateSpaceAlgorithm();
                            ExecuteAlgorithm(explicitStateSpaceAlgorithm);
                            TimeData.AfterStateSpaceExploration = stopwatch.ElapsedMilliseconds - TimeData.AfterNetConverting;
                            MemoryData.AfterStateSpaceExploration = GC.GetTotalMemory(forceFullCollection: false);
                            // The incidence matrix and the local markings are read later by the
                            // explicit reward calculation, and both are handed to any
                            // finite-difference children.
                            incidenceMatrix = explicitStateSpaceAlgorithm.IncidenceMatrix;
                            NumberOfStates = explicitStateSpaceAlgorithm.ModelStateSpace.NumberOfStates;
                            if (WorkflowObserver != null)
                            {
                                WorkflowObserver.ModelStateSpaceExplored(NumberOfStates);
                            }
                            // Without partitions there is a single local marking covering the
                            // whole model state space. With partitions there is one local marking
                            // per component state space, in component index order.
                            localMarkings = ((partitions == null) ? new ILocalMarking[1]
                            {
                                new ExplicitLocalMarking(explicitStateSpaceAlgorithm.ModelStateSpace)
                            } : (from ind in Enumerable.Range(0, explicitStateSpaceAlgorithm.ComponentStateSpaces.GetLength(0))
                                 select explicitStateSpaceAlgorithm.ComponentStateSpaces[ind]).Select((StateSpaceGraph css) => (ILocalMarking)new ExplicitLocalMarking(css)).ToArray());
                        }
                        // Every termination check calls ReportCompletion before returning. The
                        // surrounding finally block still disposes the buffer provider on these
                        // early exits.
                        if (analysisConfiguration.WorkflowTermination == WorkflowTermination.AfterStateSpace)
                        {
                            ReportCompletion();
                            return;
                        }
                        // The configuration is switched just before composing, so the composer
                        // runs under the configured parallel or sequential high-precision context.
                        SetOperationConfiguration(analysisConfiguration.GeneratorOperationConfigurationType);
                        NotifyObserver("BeforeGenerator");
                        // Composing also stores explicitStateSpaceIterator, which the explicit
                        // reward calculation needs later. For block Kronecker it also stores
                        // macroSearchAlgorithm. In a child this step re-composes the generator
                        // from the perturbed rates.
                        generatorMatrix = GetGeneratorMatrixFromExplicitStateSpace(bufferProvider, transitionRateProvider);
                        TimeData.AfterGeneratorComposing = stopwatch.ElapsedMilliseconds - TimeData.AfterStateSpaceExploration;
                        MemoryData.AfterGeneratorComposing = GC.GetTotalMemory(forceFullCollection: false);
                        if (WorkflowObserver != null)
                        {
                            WorkflowObserver.GeneratorMatrixAssembled(generatorMatrix);
                        }
                    }
                    else if (analysisConfiguration.StateSpaceType == StateSpaceType.Symbolic)
                    {
                        if (!finiteDifferenceWorkflow)
                        {
                            NotifyObserver("BeforeStateSpace");
                            symbolicStateSpaceAlgorithm = InitializeSymbolicStateSpaceExplorationAlgorithm();
                            ExecuteAlgorithm(symbolicStateSpaceAlgorithm);
                            TimeData.AfterStateSpaceExploration = stopwatch.ElapsedMilliseconds - TimeData.AfterNetConverting;
                            MemoryData.AfterStateSpaceExploration = GC.GetTotalMemory(forceFullCollection: false);
                            // The symbolic state count is the number of solutions represented by
                            // the exploration MDD's root node.
                            NumberOfStates = symbolicStateSpaceAlgorithm.Mdd.Root.SolutionCount;
                            if (WorkflowObserver != null)
                            {
                                WorkflowObserver.ModelStateSpaceExplored(NumberOfStates);
                            }
                            // Enumerable.Range(1, GroupCount - 1) yields the indices 1 to
                            // GroupCount - 1, so group 0 is left out. With GroupCount 4, the local
                            // markings come from groups 1, 2 and 3.
                            localMarkings = (from ind in Enumerable.Range(1, symbolicStateSpaceAlgorithm.KmGroups.GroupCount - 1)
                                             select symbolicStateSpaceAlgorithm.KmGroups.GetGroup(ind)).Select((KMGroup km) => (ILocalMarking)new KmGroupLocalMarking(km, placeInfo)).ToArray();
                        }
                        if (analysisConfiguration.WorkflowTermination == WorkflowTermination.AfterStateSpace)
                        {
                            ReportCompletion();
                            return;
                        }
                        SetOperationConfiguration(analysisConfiguration.GeneratorOperationConfigurationType);
                        NotifyObserver("BeforeGenerator");
                        // The symbolic composer also stores zetaMddGraph and symbolicStateSpace.
                        // The CTL evaluation and the symbolic reward calculators read these fields
                        // afterwards.
                        generatorMatrix = GetGeneratorMatrixFromSymbolicStateSpace(bufferProvider, transitionRateProvider);
                        TimeData.AfterGeneratorComposing = stopwatch.ElapsedMilliseconds - TimeData.AfterStateSpaceExploration;
                        MemoryData.AfterGeneratorComposing = GC.GetTotalMemory(forceFullCollection: false);
                        if (WorkflowObserver != null)
                        {
                            WorkflowObserver.GeneratorMatrixAssembled(generatorMatrix);
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Unknown state space analysis algorithm type: " + analysisConfiguration.StateSpaceType);
                    }
                    if (analysisConfiguration.WorkflowTermination == WorkflowTermination.AfterGeneratorComposing)
                    {
                        ReportCompletion();
                        return;
                    }
                    // Accumulated rewards use a separate uniformization run. That run happens only
                    // for transient analysis with at least one accumulated state reward, so
                    // accumulated event rewards alone never trigger it.
                    bool hasInstantaneousStateRewards = instantaneousStateBasedRewardConfigurations.Count > 0;
                    bool calculateAccumulatedRewards = analysisConfiguration.AnalysisType == AnalysisType.Transient && accumulatedStateBasedRewardConfigurations.Count > 0;
                    // The analysis configuration stays in effect from here on, through solving,
                    // rewards and sensitivities.
                    SetOperationConfiguration(analysisConfiguration.AnalysisOperationConfigurationType);
                    if (!analysisConfiguration.AnalysisType.HasValue)
                    {
                        throw new InvalidOperationException("Stochastic analysis type is not specified");
                    }
                    if (analysisConfiguration.AnalysisType == AnalysisType.SteadyState)
                    {
                        // The vector is solved when instantaneous state rewards need it, or when
                        // termination is AfterAnalysis or RunWhole. Otherwise probabilityVector
                        // stays null and the later reward and sensitivity steps receive null.
                        if (hasInstantaneousStateRewards || analysisConfiguration.WorkflowTermination == WorkflowTermination.AfterAnalysis || analysisConfiguration.WorkflowTermination == WorkflowTermination.RunWhole)
                        {
                            NotifyObserver("BeforeProbability");
                            probabilityVector = GetProbabilityVectorForSteadyState(bufferProvider);
                        }
                        else
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Info, "Skipping calculation of probability vector since it's not needed");
                        }
                    }
                    else if (analysisConfiguration.AnalysisType == AnalysisType.Transient)
                    {
                        // Checked here because the uniformization and TR-BDF2 initializers read
                        // TransientTime.Value directly.
                        if (!analysisConfiguration.TransientTime.HasValue)
                        {
                            throw new InvalidOperationException("Transient analysis time interval is not specified");
                        }
                        if (hasInstantaneousStateRewards || analysisConfiguration.WorkflowTermination == WorkflowTermination.AfterAnalysis || analysisConfiguration.WorkflowTermination == WorkflowTermination.RunWhole)
                        {
                            NotifyObserver("BeforeProbability");
                            probabilityVector = GetProbabilityVectorForTransient(bufferProvider);
                        }
                        else
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Info, "Skipping calculation of probability vector since it's not needed");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Unknown stochastic analysis type: " + analysisConfiguration.AnalysisType);
                    }
                    TimeData.AfterProbabilityCalculation = stopwatch.ElapsedMilliseconds - TimeData.AfterGeneratorComposing;
                    MemoryData.AfterProbabilityCalculation = GC.GetTotalMemory(forceFullCollection: false);
                    // These are diagnostics only. The sum, the negative-entry warning and the
                    // residual norm are reported, and the vector itself is left unchanged.
                    if (probabilityVector != null)
                    {
                        EFloat solutionSum = probabilityVector.Sum();
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "Solution sum: " + solutionSum, new object[0]);
                        // The negativity threshold is minus the configured tolerance, or minus
                        // double.Epsilon (the smallest positive double) when none is set. With a
                        // tolerance of 1e-10, an entry of -1e-12 passes silently while -1e-9
                        // raises the warning.
                        EFloat val = (!analysisConfiguration.Tolerance.HasValue) ? EFloat.FromDouble(double.Epsilon) : EFloat.FromDouble(analysisConfiguration.Tolerance.Value);
                        if (probabilityVector.Any((EFloat p) => p.CompareTo(val.Negate(precisionContext)) < 0))
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Warning, "Negative element in probability vector", new object[0]);
                        }
                        // Computes the probability vector times the generator into a temporary
                        // vector. An exact steady-state solution makes this product zero, so its
                        // l1-norm shows how far the solution is from satisfying the balance
                        // equations.
                        IVector<EFloat> vector = bufferProvider.GetLeftCompatibleVector(generatorMatrix);
                        generatorMatrix.MultiplyFromLeft(probabilityVector, vector);
                        EFloat residualNorm = vector.L1Norm();
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "Residual l1-norm: " + residualNorm, new object[0]);
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                        // The temporary vector is handed back to the provider only when it is
                        // disposable; otherwise it is simply dropped.
                        if (vector is IDisposable)
                        {
                            bufferProvider.UngetObject(vector);
                        }
                    }
                    if (analysisConfiguration.WorkflowTermination == WorkflowTermination.AfterAnalysis)
                    {
                        ReportCompletion();
                        return;
                    }
                    // With no state or event reward configured, neither complex rewards nor
                    // sensitivities have inputs. The run therefore warns and completes
                    // successfully without building AnalysisResults.
                    if (instantaneousStateBasedRewardConfigurations.Count == 0 && accumulatedStateBasedRewardConfigurations.Count == 0 && instantaneousEventBasedRewardConfigurations.Count == 0 && accumulatedEventBasedRewardConfigurations.Count == 0)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Warning, "There is no reward configuration to calculate");
                        if (rewardBasedRewardConfigurations.Count > 0)
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Warning, "There are no reward configurations to calculate complex rewards from");
                        }
                        if (sensitivitiesForRewards.Any((KeyValuePair<string, HashSet<string>> r) => r.Value.Count > 0))
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Warning, "There is no reward configuration to calculate sensitivities for");
                        }
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "Disposing data structures...");
                        ReportCompletion();
                        return;
                    }
                    // Reward expressions for the symbolic state space are turned into MDDs and
                    // expressions once and cached, which needs the zetaMddGraph set during
                    // generator composing. Children skip this step and use the caches copied from
                    // the parent.
                    if (analysisConfiguration.StateSpaceType == StateSpaceType.Symbolic && !finiteDifferenceWorkflow)
                    {
                        EvaluateCtlExpressionAlgorithm evaluateCtlExpressionAlgorithm = InitializeEvaluateCtlExpressionAlgorithm();
                        CreateStateCtlMddsAndExpressionsAlgorithmOfHighPrecision createStateCtlMddsAndExpressionsAlgorithm = InitializeCreateStateCtlMddsAndExpressionsAlgorithm(evaluateCtlExpressionAlgorithm);
                        ExecuteAlgorithm(createStateCtlMddsAndExpressionsAlgorithm);
                        stateMddAndExpressionCache = createStateCtlMddsAndExpressionsAlgorithm.Cache;
                        CreateEventCtlMddsAndExpressionsAlgorithmOfHighPrecision createEventCtlMddsAndExpressionsAlgorithm = InitializeCreateEventCtlMddsAndExpressionsAlgorithm(evaluateCtlExpressionAlgorithm);
                        ExecuteAlgorithm(createEventCtlMddsAndExpressionsAlgorithm);
                        eventMddAndExpressionCache = createEventCtlMddsAndExpressionsAlgorithm.Cache;
                    }
                    NotifyObserver("BeforeInstReward");
                    // In the main instantaneous pass, children pass null for the derivative
                    // dictionary, so they store only reward values. The top-level run also
                    // collects each reward's partial derivatives into RewardDerivates for the
                    // symbolic-differential step.
                    CalculateStateRewards(probabilityVector, InstantaneousRewards, instantaneousStateBasedRewardConfigurations, finiteDifferenceWorkflow ? null : RewardDerivates);

                    // Event rewards are evaluated only on a symbolic state space. On an explicit
                    // one they are skipped with a warning, and their results later appear as NA.
                    if (analysisConfiguration.StateSpaceType == StateSpaceType.Explicit && instantaneousEventBasedRewardConfigurations.Count > 0)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Warning, "Can't evaluate event rewards from explicit state space");
                    }
                    else if (analysisConfiguration.StateSpaceType == StateSpaceType.Symbolic && instantaneousEventBasedRewardConfigurations.Count > 0)
                    {
                        CalculateEventRewards(probabilityVector, InstantaneousRewards, instantaneousEventBasedRewardConfigurations, finiteDifferenceWorkflow ? null : RewardDerivates);
                    }
                    TimeData.AfterInstRewardCalculation = stopwatch.ElapsedMilliseconds - TimeData.AfterProbabilityCalculation;
                    MemoryData.AfterInstRewardCalculation = GC.GetTotalMemory(forceFullCollection: false);
                    // Sensitivities are attempted only when some reward requested one. A branch
                    // that cannot run logs an error without failing the workflow, and the affected
                    // sensitivity results appear as NA.
                    if (rewardsForSensitivities.Count != 0)
                    {
                        if (analysisConfiguration.AnalysisType == AnalysisType.SteadyState)
                        {
                            if (!analysisConfiguration.SensitivityAlgorithm.HasValue)
                            {
                                progressReporter.ReportMessage(ReportMessageLevel.Error, "Sensitivity analysis method is not specified.");
                            }
                            else if (analysisConfiguration.SensitivityAlgorithm == SensitivityAlgorithm.SymbolicDifferential)
                            {
                                NotifyObserver("BeforeSensitivity");
                                // Symbolic-differential method: for each variable, compose the
                                // generator from derivative rates, solve for the sensitivity
                                // vector, evaluate the requested rewards on that vector, and add
                                // the direct derivative terms stored earlier in RewardDerivates.
                                foreach (KeyValuePair<string, HashSet<string>> parameterRewards in rewardsForSensitivities)
                                {
                                    progressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating reward sensitivities for parameter {0}", new object[]
                                    {
                                        parameterRewards.Key
                                    });
                                    progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                                    try
                                    {
                                        string sensitivityParameter = parameterRewards.Key;
                                        HashSet<string> rewardNames = new HashSet<string>(parameterRewards.Value);
                                        // A provider exists for every key iterated here, because
                                        // the top-level branch created the derivative providers
                                        // from the same keys of rewardsForSensitivities.
                                        ITransitionRateProvider<EFloat> derivateRateProvider = derivateRateProviders[sensitivityParameter];
                                        progressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating sensitivity vector for parameter '{0}'...", new object[]
                                        {
                                            sensitivityParameter
                                        });
                                        progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                                        // Each parameter gets its own buffer provider, disposed at
                                        // the end of the using block. The derived generator and
                                        // the sensitivity vector are therefore released before the
                                        // next parameter starts.
                                        using (IBufferProvider sensitivityBufferProvider = globalBufferProviderFactory.Make())
                                        {
                                            IMatrix<EFloat> derivedGeneratorMatrix;
                                            if (analysisConfiguration.StateSpaceType == StateSpaceType.Explicit)
                                            {
                                                // In the top-level workflow, calling the composer
                                                // helper again also repeats the macro-state search
                                                // or MDD conversion and replaces the fields they
                                                // set. silent only suppresses the progress output.
                                                derivedGeneratorMatrix = GetGeneratorMatrixFromExplicitStateSpace(sensitivityBufferProvider, derivateRateProvider, silent: true);
                                            }
                                            else
                                            {
                                                derivedGeneratorMatrix = GetGeneratorMatrixFromSymbolicStateSpace(sensitivityBufferProvider, derivateRateProvider, silent: true);
                                            }
                                            // The sensitivity algorithm combines this run's
                                            // generator and probability vector with the derived
                                            // generator. It solves with a fresh, silent outer
                                            // solver built on the per-parameter provider.
                                            InstantaneousSteadyStateRewardSensitivityAlgorithmOfHighPrecision instantaneousSteadyStateRewardSensitivityAlgorithm = InitializeInstantaneousSteadyStateRewardSensitivityAlgorithm(sensitivityBufferProvider, derivedGeneratorMatrix);
                                            ExecuteAlgorithm(instantaneousSteadyStateRewardSensitivityAlgorithm);
                                            IVector<EFloat> sensitivityVector = instantaneousSteadyStateRewardSensitivityAlgorithm.SensitivityVector;
                                            // Only rewards that asked for this parameter are
                                            // evaluated. Passing null as the derivative dictionary
                                            // keeps this pass from writing into RewardDerivates.
                                            List<StateBasedRewardConfiguration> stateRewardConfigurations = instantaneousStateBasedRewardConfigurations.Where((StateBasedRewardConfiguration rc) => rewardNames.Contains(rc.ConfigurationName)).ToList();
                                            Dictionary<string, EFloat> rewardSensitivities = new Dictionary<string, EFloat>();
                                            // rewardSensitivities is created fresh for each
                                            // parameter, so values from different parameters never
                                            // mix in one dictionary.
                                            CalculateStateRewards(sensitivityVector, rewardSensitivities, stateRewardConfigurations, null);
                                            if (analysisConfiguration.StateSpaceType == StateSpaceType.Explicit && instantaneousEventBasedRewardConfigurations.Count > 0)
                                            {
                                                progressReporter.ReportMessage(ReportMessageLevel.Warning, "Can't evaluate event reward sensitivity from explicit state space");
                                            }
                                            else if (analysisConfiguration.StateSpaceType == StateSpaceType.Symbolic && instantaneousEventBasedRewardConfigurations.Count > 0)
                                            {
                                                List<EventBasedRewardConfiguration> eventRewardConfigurations = instantaneousEventBasedRewardConfigurations.Where((EventBasedRewardConfiguration rc) => rewardNames.Contains(rc.ConfigurationName)).ToList();
                                                CalculateEventRewards(sensitivityVector, rewardSensitivities, eventRewardConfigurations, null);
                                            }
                                            // Maps each reward that requested this parameter to
                                            // the derivative stored for it in the main pass. A
                                            // reward whose calculator produced no entry for the
                                            // parameter is left out.
                                            Dictionary<string, EFloat> derivatePart = RewardDerivates.Where((KeyValuePair<string, Dictionary<string, EFloat>> rd) => rewardsForSensitivities[sensitivityParameter].Contains(rd.Key) && rd.Value.ContainsKey(sensitivityParameter)).ToDictionary((KeyValuePair<string, Dictionary<string, EFloat>> key) => key.Key, (KeyValuePair<string, Dictionary<string, EFloat>> val) => val.Value[sensitivityParameter]);

                                            // A sensitivity is stored only for a reward present in
                                            // both rewardSensitivities and derivatePart, and its
                                            // value is the sum of the two. For example, 0.30 from
                                            // the sensitivity vector plus a stored derivative of
                                            // 0.05 gives 0.35.
                                            foreach (var item in rewardSensitivities.Where((KeyValuePair<string, EFloat> rs) => derivatePart.ContainsKey(rs.Key)).ToList())
                                            {
                                                if (!ParameterSensitivities.ContainsKey(item.Key))
                                                {
                                                    ParameterSensitivities.Add(item.Key, new Dictionary<string, EFloat>());
                                                }
                                                EFloat value = item.Value.Add(derivatePart[item.Key], precisionContext);
                                                ParameterSensitivities[item.Key].Add(sensitivityParameter, value);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure for one parameter is logged with its stack
                                        // trace, and the loop continues with the next parameter
                                        // unless rethrowExceptions is set. Sensitivities already
                                        // stored for earlier parameters are kept.
                                        progressReporter.ReportMessage(ReportMessageLevel.Error, "Error: {0}", new object[]
                                        {
                                            ex.StackTrace
                                        });
                                        progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                                        if (rethrowExceptions)
                                        {
                                            throw;
                                        }
                                    }
                                }
                            }
                            else if (analysisConfiguration.SensitivityAlgorithm == SensitivityAlgorithm.FiniteDifference)
                            {
                                // Finite-difference method: without GridSize it only logs an
                                // error, and all its sensitivity results become NA.
                                if (!analysisConfiguration.GridSize.HasValue)
                                {
                                    progressReporter.ReportMessage(ReportMessageLevel.Error, "Grid size is not specified for finite difference sensitivity analysis.");
                                }
                                else
                                {
                                    HighPrecisionAnalysisWorkflow negativeWorkflow;
                                    HighPrecisionAnalysisWorkflow positiveWorkflow;
                                    foreach (KeyValuePair<string, HashSet<string>> parameterRewards in rewardsForSensitivities)
                                    {
                                        progressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating reward sensitivities for parameter {0}", new object[]
                                        {
                                            parameterRewards.Key
                                        });
                                        progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                                        try
                                        {
                                            // Each variable gets two child workflows. They
                                            // evaluate only the instantaneous state and event
                                            // rewards that requested this variable.
                                            string varValue = parameterRewards.Key;
                                            List<StateBasedRewardConfiguration> rewards = instantaneousStateBasedRewardConfigurations.Where((StateBasedRewardConfiguration rc) => parameterRewards.Value.Contains(rc.ConfigurationName)).ToList();
                                            List<EventBasedRewardConfiguration> eventRewards = instantaneousEventBasedRewardConfigurations.Where((EventBasedRewardConfiguration rc) => parameterRewards.Value.Contains(rc.ConfigurationName)).ToList();
                                            // The cloned configuration drops the sensitivity
                                            // method and the grid size. Together with the empty
                                            // sensitivity map passed to the constructor, this
                                            // keeps the children from starting a sensitivity
                                            // analysis of their own.
                                            IAnalysisConfiguration sensitivityConfiguration = analysisConfiguration.Clone();
                                            sensitivityConfiguration.SensitivityAlgorithm = null;
                                            sensitivityConfiguration.GridSize = null;

                                            // The negative child receives -h as its grid size. Its
                                            // object initializer runs after the constructor and
                                            // sets the parent's converted net, explored structures
                                            // and caches; these objects are shared by reference
                                            // rather than rebuilt. finiteDifferenceWorkflow makes
                                            // the child's Run skip Init, conversion, exploration
                                            // and cache building. The child reports through its
                                            // own named reporter and a NullMemoryProfiler.
                                            negativeWorkflow = new HighPrecisionAnalysisWorkflow(welsatroPetriNet, sensitivityConfiguration, rewards, new List<StateBasedRewardConfiguration>(), eventRewards, new List<EventBasedRewardConfiguration>(), new List<RewardBasedRewardConfiguration>(), new Dictionary<string, HashSet<string>>(), precision, rounding, progressReporter.GetNew("Sensitivity " + varValue + "-h"), new NullMemoryProfiler(), rethrowExceptions)
                                            {
                                                finiteDifferenceWorkflow = true,
                                                variable = varValue,
                                                gridSize = (EFloat)(-analysisConfiguration.GridSize.Value),
                                                petriNet = petriNet,
                                                partitions = partitions,
                                                placeInfo = placeInfo,
                                                transitionInfo = transitionInfo,
                                                explicitStateSpaceAlgorithm = explicitStateSpaceAlgorithm,
                                                incidenceMatrix = incidenceMatrix,
                                                NumberOfStates = NumberOfStates,
                                                localMarkings = localMarkings,
                                                explicitStateSpaceIterator = explicitStateSpaceIterator,
                                                macroSearchAlgorithm = macroSearchAlgorithm,
                                                symbolicStateSpaceAlgorithm = symbolicStateSpaceAlgorithm,
                                                zetaMddGraph = zetaMddGraph,
                                                zetaMddRoot = zetaMddRoot,
                                                toEddSparse = toEddSparse,
                                                macroStateFinder = macroStateFinder,
                                                toEddBlock = toEddBlock,
                                                symbolicStateSpace = symbolicStateSpace,
                                                stateMddAndExpressionCache = stateMddAndExpressionCache,
                                                eventMddAndExpressionCache = eventMddAndExpressionCache
                                            };
                                            // Run(token) disposes the child's buffer provider when
                                            // it finishes; afterwards only the child's
                                            // InstantaneousRewards are read. With
                                            // rethrowExceptions false, a failed child returns
                                            // normally and simply lacks its rewards.
                                            negativeWorkflow.Run(token);

                                            // The positive child is identical except for the grid
                                            // size +h and its reporter name.
                                            positiveWorkflow = new HighPrecisionAnalysisWorkflow(welsatroPetriNet, sensitivityConfiguration, rewards, new List<StateBasedRewardConfiguration>(), eventRewards, new List<EventBasedRewardConfiguration>(), new List<RewardBasedRewardConfiguration>(), new Dictionary<string, HashSet<string>>(), precision, rounding, progressReporter.GetNew("Sensitivity " + varValue + "+h"), new NullMemoryProfiler(), rethrowExceptions)
                                            {
                                                finiteDifferenceWorkflow = true,
                                                variable = varValue,
                                                gridSize = (EFloat)analysisConfiguration.GridSize.Value,
                                                petriNet = petriNet,
                                                partitions = partitions,
                                                placeInfo = placeInfo,
                                                transitionInfo = transitionInfo,
                                                explicitStateSpaceAlgorithm = explicitStateSpaceAlgorithm,
                                                incidenceMatrix = incidenceMatrix,
                                                NumberOfStates = NumberOfStates,
                                                localMarkings = localMarkings,
                                                explicitStateSpaceIterator = explicitStateSpaceIterator,
                                                macroSearchAlgorithm = macroSearchAlgorithm,
                                                symbolicStateSpaceAlgorithm = symbolicStateSpaceAlgorithm,
                                                zetaMddGraph = zetaMddGraph,
                                                zetaMddRoot = zetaMddRoot,
                                                toEddSparse = toEddSparse,
                                                macroStateFinder = macroStateFinder,
                                                toEddBlock = toEddBlock,
                                                symbolicStateSpace = symbolicStateSpace,
                                                stateMddAndExpressionCache = stateMddAndExpressionCache,
                                                eventMddAndExpressionCache = eventMddAndExpressionCache
                                            };
                                            positiveWorkflow.Run(token);
                                            // A reward missing from either child, through failed
                                            // evaluation or early termination, gets no sensitivity
                                            // and later appears as NA.
                                            foreach (string rewardName in parameterRewards.Value)
                                            {
                                                if (negativeWorkflow.InstantaneousRewards.ContainsKey(rewardName) && positiveWorkflow.InstantaneousRewards.ContainsKey(rewardName))
                                                {
                                                    EFloat negativeValue = negativeWorkflow.InstantaneousRewards[rewardName];
                                                    EFloat positiveValue = positiveWorkflow.InstantaneousRewards[rewardName];

                                                    // Central difference: (positive - negative) / (2h),
                                                    // written as (0.5 * positive - 0.5 * negative) / h,
                                                    // with every operation rounded in this run's
                                                    // precision context. With h = 0.01, negative 0.40
                                                    // and positive 0.42, the difference is 0.01 and the
                                                    // sensitivity is 1.0.
                                                    EFloat difference = EFloat.FromDouble(-0.5).Multiply(negativeValue, precisionContext).Add(EFloat.FromDouble(0.5).Multiply(positiveValue, precisionContext), precisionContext);
                                                    EFloat sensitivity = difference.Divide(EFloat.FromDouble(analysisConfiguration.GridSize.Value), precisionContext);
                                                    // A NaN result is reported but still stored, so it
                                                    // shows up as the sensitivity value rather than as
                                                    // NA.
                                                    if (sensitivity.IsNaN())
                                                    {
                                                        progressReporter.ReportMessage(ReportMessageLevel.Error, "NaN sensitivity. Negative: {0}, positive: {1}", new object[]
                                                        {
                                                            negativeValue,
                                                            positiveValue
                                                        });
                                                    }
                                                    if (!ParameterSensitivities.ContainsKey(rewardName))
                                                    {
                                                        ParameterSensitivities.Add(rewardName, new Dictionary<string, EFloat>());
                                                    }
                                                    ParameterSensitivities[rewardName].Add(varValue, sensitivity);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            progressReporter.ReportMessage(ReportMessageLevel.Error, "Error: {0}", new object[]
                                            {
                                                ex.StackTrace
                                            });
                                            progressReporter.ReportMessage(ReportMessageLevel.Info, "");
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
                                progressReporter.ReportMessage(ReportMessageLevel.Error, "Unknown sensitivity analysis method: {0}", new object[]
                                {
                                    analysisConfiguration.SensitivityAlgorithm.Value
                                });
                            }
                        }
                        else
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Error, "Sensitivity analysis is not supported for transient analysis");
                        }
                    }
                    TimeData.AfterSensitivityCalculation = stopwatch.ElapsedMilliseconds - TimeData.AfterInstRewardCalculation;
                    MemoryData.AfterSensitivityCalculation = GC.GetTotalMemory(forceFullCollection: false);
                    // The instantaneous probability vector goes back to the buffer provider here,
                    // once rewards and sensitivities no longer need it.
                    if (probabilityVector is IDisposable)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "Disposing probability vector...");
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                        bufferProvider.UngetObject(probabilityVector);
                    }
                    if (calculateAccumulatedRewards)
                    {
                        NotifyObserver("BeforeAccProbability");
                        // Always uses uniformization in accumulated mode, whatever AlgorithmType
                        // specifies, with the same state-index-0 start as the instantaneous run.
                        accumulatedProbabilityVector = GetAccumulatedProbabilityVectorForTransient(bufferProvider);
                        TimeData.AfterAccProbabilityCalculation = stopwatch.ElapsedMilliseconds - TimeData.AfterSensitivityCalculation;
                        MemoryData.AfterAccProbabilityCalculation = GC.GetTotalMemory(forceFullCollection: false);
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "Accumulated sum: " + accumulatedProbabilityVector.Sum(), new object[0]);
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                        NotifyObserver("BeforeAccReward");
                        // Accumulated rewards never collect derivatives, because sensitivities are
                        // only computed for steady-state analysis.
                        CalculateStateRewards(accumulatedProbabilityVector, AccumulatedRewards, accumulatedStateBasedRewardConfigurations, null);
                        if (analysisConfiguration.StateSpaceType == StateSpaceType.Explicit && accumulatedEventBasedRewardConfigurations.Count > 0)
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Warning, "Can't evaluate event rewards from explicit state space");
                        }
                        else if (analysisConfiguration.StateSpaceType == StateSpaceType.Symbolic && accumulatedEventBasedRewardConfigurations.Count > 0)
                        {
                            CalculateEventRewards(accumulatedProbabilityVector, AccumulatedRewards, accumulatedEventBasedRewardConfigurations, null);
                        }
                        TimeData.AfterAccRewardCalculation = stopwatch.ElapsedMilliseconds - TimeData.AfterAccProbabilityCalculation;
                        MemoryData.AfterAccRewardCalculation = GC.GetTotalMemory(forceFullCollection: false);
                    }
                    // Complex rewards are derived from the instantaneous and accumulated
                    // dictionaries filled above, so they must come after both. A single algorithm
                    // instance is reused, and only its RewardConfiguration changes per item.
                    if (rewardBasedRewardConfigurations.Count > 0)
                    {
                        NotifyObserver("BeforeCompReward");
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating complex rewards...");
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                        ComplexRewardCalculationAlgorithmOfHighPrecision complexRewardCalculationAlgorithm = InitializeComplexRewardCalculationAlgorithm();
                        foreach (RewardBasedRewardConfiguration rewardBasedRewardConfiguration in rewardBasedRewardConfigurations)
                        {
                            complexRewardCalculationAlgorithm.RewardConfiguration = rewardBasedRewardConfiguration;
                            try
                            {
                                ExecuteAlgorithm(complexRewardCalculationAlgorithm);
                                // A failed complex reward is logged with its message only and left
                                // out of ComplexRewards, which turns it into an NA result below.
                                ComplexRewards.Add(rewardBasedRewardConfiguration.ConfigurationName, complexRewardCalculationAlgorithm.Reward);
                            }
                            catch (Exception ex)
                            {
                                progressReporter.ReportMessage(ReportMessageLevel.Error, "Error: {0}", new object[1]
                                {
                                    ex.Message
                                });
                                progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                            }
                        }
                    }

                    // Builds one result per configured reward, in this order: instantaneous state,
                    // instantaneous event, accumulated state, accumulated event, then complex.
                    // Missing values become NaN with the text "NA", so the list's shape depends
                    // only on the configurations and not on what succeeded.
                    AnalysisResults = new List<IAnalysisResult>();
                    foreach (StateBasedRewardConfiguration instantaneousStateBasedRewardConfiguration in instantaneousStateBasedRewardConfigurations)
                    {
                        // Result names carry a suffix by kind. A state reward named Throughput
                        // yields "Throughput_inst", its sensitivity to a variable a yields
                        // "Throughput_sens_a", and accumulated results end in "_acc".
                        string resultName = string.Format("{0}_inst", instantaneousStateBasedRewardConfiguration.ConfigurationName);
                        if (InstantaneousRewards.ContainsKey(instantaneousStateBasedRewardConfiguration.ConfigurationName))
                        {
                            AnalysisResults.Add(new AnalysisResultOfReward<EFloat>(instantaneousStateBasedRewardConfiguration.ConfigurationName, resultName, InstantaneousRewards[instantaneousStateBasedRewardConfiguration.ConfigurationName], InstantaneousRewards[instantaneousStateBasedRewardConfiguration.ConfigurationName].ToString()));
                        }
                        else
                        {
                            AnalysisResults.Add(new AnalysisResultOfReward<EFloat>(instantaneousStateBasedRewardConfiguration.ConfigurationName, resultName, EFloat.NaN, "NA"));
                        }

                        // Sensitivity results follow their reward's entry and are flagged with
                        // IsRewardSensitivity plus the variable name, one entry per requested
                        // variable.
                        if (sensitivitiesForRewards.ContainsKey(instantaneousStateBasedRewardConfiguration.ConfigurationName))
                        {
                            foreach (string sensitivety in sensitivitiesForRewards[instantaneousStateBasedRewardConfiguration.ConfigurationName])
                            {
                                if (ParameterSensitivities.ContainsKey(instantaneousStateBasedRewardConfiguration.ConfigurationName) && ParameterSensitivities[instantaneousStateBasedRewardConfiguration.ConfigurationName].ContainsKey(sensitivety))
                                {
                                    AnalysisResults.Add(new AnalysisResultOfReward<EFloat>(instantaneousStateBasedRewardConfiguration.ConfigurationName, string.Format("{0}_sens_{1}", instantaneousStateBasedRewardConfiguration.ConfigurationName, sensitivety), ParameterSensitivities[instantaneousStateBasedRewardConfiguration.ConfigurationName][sensitivety], ParameterSensitivities[instantaneousStateBasedRewardConfiguration.ConfigurationName][sensitivety].ToString())
                                    {
                                        IsRewardSensitivity = true,
                                        Sensitivity = sensitivety
                                    });
                                }
                                else
                                {
                                    AnalysisResults.Add(new AnalysisResultOfReward<EFloat>(instantaneousStateBasedRewardConfiguration.ConfigurationName, string.Format("{0}_sens_{1}", instantaneousStateBasedRewardConfiguration.ConfigurationName, sensitivety), EFloat.NaN, "NA")
                                    {
                                        IsRewardSensitivity = true,
                                        Sensitivity = sensitivety
                                    });
                                }
                            }
                        }
                    }
                    foreach (EventBasedRewardConfiguration instantaneousEventBasedRewardConfiguration in instantaneousEventBasedRewardConfigurations)
                    {
                        string resultName = string.Format("{0}_inst", instantaneousEventBasedRewardConfiguration.ConfigurationName);
                        if (InstantaneousRewards.ContainsKey(instantaneousEventBasedRewardConfiguration.ConfigurationName))
                        {
                            AnalysisResults.Add(new AnalysisResultOfReward<EFloat>(instantaneousEventBasedRewardConfiguration.ConfigurationName, resultName, InstantaneousRewards[instantaneousEventBasedRewardConfiguration.ConfigurationName], InstantaneousRewards[instantaneousEventBasedRewardConfiguration.ConfigurationName].ToString()));
                        }
                        else
                        {
                            AnalysisResults.Add(new AnalysisResultOfReward<EFloat>(instantaneousEventBasedRewardConfiguration.ConfigurationName, resultName, EFloat.NaN, "NA"));
                        }
                        if (sensitivitiesForRewards.ContainsKey(instantaneousEventBasedRewardConfiguration.ConfigurationName))
                        {
                            foreach (string sensitivety in sensitivitiesForRewards[instantaneousEventBasedRewardConfiguration.ConfigurationName])
                            {
                                if (ParameterSensitivities.ContainsKey(instantaneousEventBasedRewardConfiguration.ConfigurationName) && ParameterSensitivities[instantaneousEventBasedRewardConfiguration.ConfigurationName].ContainsKey(sensitivety))
                                {
                                    AnalysisResults.Add(new AnalysisResultOfReward<EFloat>(instantaneousEventBasedRewardConfiguration.ConfigurationName, string.Format("{0}_sens_{1}", instantaneousEventBasedRewardConfiguration.ConfigurationName, sensitivety), ParameterSensitivities[instantaneousEventBasedRewardConfiguration.ConfigurationName][sensitivety], ParameterSensitivities[instantaneousEventBasedRewardConfiguration.ConfigurationName][sensitivety].ToString())
                                    {
                                        IsRewardSensitivity = true,
                                        Sensitivity = sensitivety
                                    });
                                }
                                else
                                {
                                    AnalysisResults.Add(new AnalysisResultOfReward<EFloat>(instantaneousEventBasedRewardConfiguration.ConfigurationName, string.Format("{0}_sens_{1}", instantaneousEventBasedRewardConfiguration.ConfigurationName, sensitivety), EFloat.NaN, "NA")
                                    {
                                        IsRewardSensitivity = true,
                                        Sensitivity = sensitivety
                                    });
                                }
                            }
                        }
                    }
                    // Accumulated results carry Accumulated = true. In steady-state runs they are
                    // always NA, because AccumulatedRewards stays empty there.
                    foreach (StateBasedRewardConfiguration accumulatedStateBasedRewardConfiguration in accumulatedStateBasedRewardConfigurations)
                    {
                        string resultName = string.Format("{0}_acc", accumulatedStateBasedRewardConfiguration.ConfigurationName);
                        if (AccumulatedRewards.ContainsKey(accumulatedStateBasedRewardConfiguration.ConfigurationName))
                        {
                            AnalysisResults.Add(new AnalysisResultOfReward<EFloat>(accumulatedStateBasedRewardConfiguration.ConfigurationName, resultName, AccumulatedRewards[accumulatedStateBasedRewardConfiguration.ConfigurationName], AccumulatedRewards[accumulatedStateBasedRewardConfiguration.ConfigurationName].ToString())
                            {
                                Accumulated = true
                            });
                        }
                        else
                        {
                            AnalysisResults.Add(new AnalysisResultOfReward<EFloat>(accumulatedStateBasedRewardConfiguration.ConfigurationName, resultName, EFloat.NaN, "NA")
                            {
                                Accumulated = true
                            });
                        }
                    }
                    foreach (EventBasedRewardConfiguration accumulatedEventBasedRewardConfiguration in accumulatedEventBasedRewardConfigurations)
                    {
                        string resultName = string.Format("{0}_acc", accumulatedEventBasedRewardConfiguration.ConfigurationName);
                        if (AccumulatedRewards.ContainsKey(accumulatedEventBasedRewardConfiguration.ConfigurationName))
                        {
                            AnalysisResults.Add(new AnalysisResultOfReward<EFloat>(accumulatedEventBasedRewardConfiguration.ConfigurationName, resultName, AccumulatedRewards[accumulatedEventBasedRewardConfiguration.ConfigurationName], AccumulatedRewards[accumulatedEventBasedRewardConfiguration.ConfigurationName].ToString())
                            {
                                Accumulated = true
                            });
                        }
                        else
                        {
                            AnalysisResults.Add(new AnalysisResultOfReward<EFloat>(accumulatedEventBasedRewardConfiguration.ConfigurationName, resultName, EFloat.NaN, "NA")
                            {
                                Accumulated = true
                            });
                        }
                    }
                    // Complex rewards use their configuration name unchanged as the result name.
                    foreach (RewardBasedRewardConfiguration rewardBasedRewardConfiguration2 in rewardBasedRewardConfigurations)
                    {
                        if (ComplexRewards.ContainsKey(rewardBasedRewardConfiguration2.ConfigurationName))
                        {
                            AnalysisResults.Add(new AnalysisResultOfReward<EFloat>(rewardBasedRewardConfiguration2.ConfigurationName, rewardBasedRewardConfiguration2.ConfigurationName, ComplexRewards[rewardBasedRewardConfiguration2.ConfigurationName], ComplexRewards[rewardBasedRewardConfiguration2.ConfigurationName].ToString()));
                        }
                        else
                        {
                            AnalysisResults.Add(new AnalysisResultOfReward<EFloat>(rewardBasedRewardConfiguration2.ConfigurationName, rewardBasedRewardConfiguration2.ConfigurationName, EFloat.NaN, "NA"));
                        }
                    }
                    // The union removes duplicate names, so a reward configured as both
                    // instantaneous and accumulated is logged once, showing both values. This
                    // summary is output only and does not affect AnalysisResults.
                    HashSet<string> allRewardNames = new HashSet<string>(instantaneousStateBasedRewardConfigurations.Select((StateBasedRewardConfiguration r) => r.ConfigurationName));

                    allRewardNames.UnionWith(accumulatedStateBasedRewardConfigurations.Select((StateBasedRewardConfiguration r) => r.ConfigurationName));
                    allRewardNames.UnionWith(instantaneousEventBasedRewardConfigurations.Select((EventBasedRewardConfiguration r) => r.ConfigurationName));
                    allRewardNames.UnionWith(accumulatedEventBasedRewardConfigurations.Select((EventBasedRewardConfiguration r) => r.ConfigurationName));

                    progressReporter.ReportMessage(ReportMessageLevel.Info, "", new object[0]);

                    foreach (string rewardName in allRewardNames)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "Results for reward '{0}'", new object[] { rewardName });
                        if (InstantaneousRewards.ContainsKey(rewardName))
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Info, "\tInstantaneous: '{0}'", new object[]
                            {
                                InstantaneousRewards[rewardName]
                            });
                        }
                        if (AccumulatedRewards.ContainsKey(rewardName))
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Info, "\tAccumulated: '{0}'", new object[]
                            {
                                AccumulatedRewards[rewardName]
                            });
                        }
                        if (ParameterSensitivities.ContainsKey(rewardName))
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Info, "\tSensitivities for variables:", new object[0]);
                            foreach (KeyValuePair<string, EFloat> parameterSensitivity in ParameterSensitivities[rewardName])
                            {
                                progressReporter.ReportMessage(ReportMessageLevel.Info, "\t\t{0}: {1}", new object[]
                                {
                                    parameterSensitivity.Key,
                                    parameterSensitivity.Value
                                });
                            }
                        }
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                    }
                    foreach (string key in ComplexRewards.Keys)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "Result for complex reward '{0}': {1}", new object[]
                        {
                            key,
                            ComplexRewards[key]
                        });
                    }
                    progressReporter.ReportMessage(ReportMessageLevel.Info, "Disposing data structures...");

                    ReportCompletion();
                }
                finally
                {
                    // Disposal happens here on full completion, early termination and failure
                    // alike, as long as dispose is true.
                    if (dispose)
                    {
                        bufferProvider.Dispose();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation records the elapsed time and the peak working set, stops the
                // stopwatch, marks the run unsuccessful and notifies the observer. The exception
                // is swallowed unless rethrowExceptions is set, in which case throw re-raises the
                // original exception.
                TimeData.Summary = stopwatch.ElapsedMilliseconds;
                MemoryData.Summary = Process.GetCurrentProcess().PeakWorkingSet64;
                progressReporter.ReportCancellation(TimeData.Summary);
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
            catch (Exception ex)
            {
                // Any other failure is logged by message and recorded in ErrorMessage. Both
                // handlers record TimeData.Summary before stopping the stopwatch and read
                // CompletionTimeInMilliseconds after stopping it.
                TimeData.Summary = stopwatch.ElapsedMilliseconds;
                MemoryData.Summary = Process.GetCurrentProcess().PeakWorkingSet64;
                progressReporter.ReportMessage(ReportMessageLevel.Error, ex.Message, new object[0]);
                progressReporter.ReportFailure(TimeData.Summary);
                stopwatch.Stop();
                IsRunning = false;
                IsSuccessful = false;
                ErrorMessage = ex.Message;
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
        /// Writes the process-wide OperationContext.Default, so the choice affects every operation
        /// that reads the default context, including those of other workflow instances. Null and
        /// None both clear it. Parallel and Sequential install high-precision configurations bound
        /// to this run's precision context. Any other value throws ArgumentException.
        /// </summary>
        private void SetOperationConfiguration(OperationConfigurationType? type)
        {
            if (!type.HasValue || type == OperationConfigurationType.None)
            {
                OperationContext.Default.Configure(null);
                return;
            }
            switch (type)
            {
                case OperationConfigurationType.Parallel:
                    OperationContext.Default.Configure(OperationConfigurations.ParallelOfHighPrecision(precisionContext));
                    break;
                case OperationConfigurationType.Sequential:
                    OperationContext.Default.Configure(OperationConfigurations.SequentialOfHighPrecision(precisionContext));
                    break;
                default:
                    throw new ArgumentException("Unknown operation configuration type", "type");
            }
        }

        /// <summary>
        /// Dense and Sparse both use the plain explicit composer, differing only in
        /// CreateDenseMatrix. BlockKronecker needs macro states first: the search must run before
        /// the composer is initialized, because the composer reads its mappings, indexer and
        /// reachability. The top-level workflow stores the matching state-space iterator as a side
        /// effect for explicit reward calculation, and children keep the parent's iterator.
        /// </summary>
        private IMatrix<EFloat> GetGeneratorMatrixFromExplicitStateSpace(IBufferProvider bufferProvider, ITransitionRateProvider<EFloat> rateProvider, bool silent = false)
        {
            GeneratorType? generatorType = analysisConfiguration.GeneratorType;
            if (!generatorType.HasValue)
            {
                throw new InvalidOperationException("Generator matrix composing method is not specified");
            }
            generatorType = analysisConfiguration.GeneratorType;
            if ((generatorType == GeneratorType.Dense) || (generatorType == GeneratorType.Sparse))
            {
                ExplicitHighPrecisionGeneratorMatrixComposerAlgorithm explicitGeneratorMatrixComposerAlgorithm = InitializeExplicitGeneratorMatrixComposerAlgorithm(bufferProvider, rateProvider, silent);
                ExecuteAlgorithm(explicitGeneratorMatrixComposerAlgorithm);
                if (!finiteDifferenceWorkflow)
                {
                    explicitStateSpaceIterator = new SimpleExplicitStateSpaceIterator(explicitStateSpaceAlgorithm.ModelStateSpace);
                }
                return explicitGeneratorMatrixComposerAlgorithm.GeneratorMatrix;
            }
            generatorType = analysisConfiguration.GeneratorType;
            if (generatorType != GeneratorType.BlockKronecker)
            {
                throw new InvalidOperationException("Unknown generator composer algorithm type: " + analysisConfiguration.GeneratorType);
            }
            if (!finiteDifferenceWorkflow)
            {
                // Children skip the search and use the macroSearchAlgorithm copied from the
                // parent, whose results the block Kronecker composer reads next.
                macroSearchAlgorithm = InitializeMacroStateSearchAlgorithm(silent);
                ExecuteAlgorithm(macroSearchAlgorithm);
                explicitStateSpaceIterator = new MicroMacroExplicitStateSpaceIterator(macroSearchAlgorithm.ComponentMacroMappings, macroSearchAlgorithm.MacroStateSpaceIndexer, macroSearchAlgorithm.MacroStateSpaceReachability);
            }
            BlockKroneckerHighPrecisionGeneratorMatrixComposerAlgorithm blockKroneckerGeneratorMatrixComposerAlgorithm = InitializeBlockKroneckerGeneratorMatrixComposerAlgorithm(bufferProvider, rateProvider, silent);
            ExecuteAlgorithm(blockKroneckerGeneratorMatrixComposerAlgorithm);
            return blockKroneckerGeneratorMatrixComposerAlgorithm.GeneratorMatrix;
        }

        /// <summary>
        /// Sparse converts the exploration MDD, builds a lexicographic EDD index over it and
        /// composes a sparse generator. BlockKronecker converts the MDD, finds macro states,
        /// indexes the macro MDD, and wraps the result with the local macro states into a
        /// MacroMicroSymbolicStateSpace before composing. Dense is rejected. Conversion steps run
        /// only in the top-level workflow; children reuse the stored fields.
        /// </summary>
        private IMatrix<EFloat> GetGeneratorMatrixFromSymbolicStateSpace(IBufferProvider bufferProvider, ITransitionRateProvider<EFloat> rateProvider, bool silent = false)
        {
            GeneratorType? generatorType = analysisConfiguration.GeneratorType;
            if (!generatorType.HasValue)
            {
                throw new InvalidOperationException("Generator matrix composing method is not specified");
            }
            generatorType = analysisConfiguration.GeneratorType;
            if (generatorType == GeneratorType.Sparse)
            {
                if (!finiteDifferenceWorkflow)
                {
                    MddConverterAlgorithm mddConverterAlgorithm = InitializeMddConverterAlgorithm(silent);
                    ExecuteAlgorithm(mddConverterAlgorithm);
                    zetaMddGraph = mddConverterAlgorithm.ConvertedMdd;
                    zetaMddRoot = mddConverterAlgorithm.ConvertedRoot;
                    toEddSparse = InitializeLexicographicIndexMapEddBuilder(mddConverterAlgorithm, silent);
                    ExecuteAlgorithm(toEddSparse);
                    symbolicStateSpace = toEddSparse.StateSpace;
                }
                HighPrecisionEddSparseGeneratorMatrixComposerAlgorithm eddSparseGeneratorMatrixComposerAlgorithm = InitializeEddSparseGeneratorMatrixComposerAlgorithm(bufferProvider, rateProvider, silent);
                ExecuteAlgorithm(eddSparseGeneratorMatrixComposerAlgorithm);
                return eddSparseGeneratorMatrixComposerAlgorithm.GeneratorMatrix;
            }
            generatorType = analysisConfiguration.GeneratorType;
            if (generatorType == GeneratorType.Dense)
            {
                throw new NotSupportedException("Composing dense generator matrix from symbolic state space is not efficient, thus not supported");
            }
            if (generatorType == GeneratorType.BlockKronecker)
            {
                if (!finiteDifferenceWorkflow)
                {
                    MddConverterAlgorithm mddConverterAlgorithm2 = InitializeMddConverterAlgorithm(silent);
                    ExecuteAlgorithm(mddConverterAlgorithm2);
                    zetaMddGraph = mddConverterAlgorithm2.ConvertedMdd;
                    zetaMddRoot = mddConverterAlgorithm2.ConvertedRoot;
                    macroStateFinder = InitializeMddMacroStateFinder(mddConverterAlgorithm2, silent);
                    ExecuteAlgorithm(macroStateFinder);
                    toEddBlock = InitializeLexicographicIndexMapEddBuilder(macroStateFinder, silent);
                    ExecuteAlgorithm(toEddBlock);
                    // The combined state space is stored in symbolicStateSpace for the symbolic
                    // reward calculators, which index states through it.
                    symbolicStateSpace = new MacroMicroSymbolicStateSpace(toEddBlock.StateSpace, macroStateFinder.LocalMacroStates);
                }
                HighPrecisionEddBlockKroneckerGeneratorMatrixComposerAlgorithm eddBlockKroneckerGeneratorMatrixComposerAlgorithm = InitializeEddBlockKroneckerGeneratorMatrixComposerAlgorithm(bufferProvider, rateProvider);
                ExecuteAlgorithm(eddBlockKroneckerGeneratorMatrixComposerAlgorithm);
                // With UseKroneckerSplitting set to true, the block Kronecker generator is
                // converted to the AUNF matrix form and that matrix is returned instead. The
                // converter's split heuristic reports to a null progress reporter.
                if (analysisConfiguration.UseKroneckerSplitting.HasValue && analysisConfiguration.UseKroneckerSplitting.Value)
                {
                    HighPrecisionKroneckerToAunfMatrixConverterAlgorithm highPrecisionKroneckerToAunfMatrixConverterAlgorithm = new HighPrecisionKroneckerToAunfMatrixConverterAlgorithm
                    {
                        InputMatrix = eddBlockKroneckerGeneratorMatrixComposerAlgorithm.GeneratorMatrix,
                        BufferProvider = bufferProvider,
                        PrecisionContext = precisionContext,
                        CancellationToken = token,
                        ProgressReporter = progressReporter.GetNew("AUNF conversion"),
                        SplitHeuristicAlgorithm = new SimpleAunfMatrixSplitHeuristicAlgorithm<EFloat>
                        {
                            CancellationToken = token,
                            ProgressReporter = new NullProgressReporter("AUNF Split Heuristic")
                        }
                    };
                    ExecuteAlgorithm(highPrecisionKroneckerToAunfMatrixConverterAlgorithm);
                    return highPrecisionKroneckerToAunfMatrixConverterAlgorithm.OutputMatrix;
                }
                return eddBlockKroneckerGeneratorMatrixComposerAlgorithm.GeneratorMatrix;
            }
            throw new InvalidOperationException("Unknown generator composer algorithm type: " + analysisConfiguration.GeneratorType);
        }

        /// <summary>
        /// Solves the steady-state system with the configured outer solver. AlgorithmType is
        /// checked before building the solver, because the dispatch returns null for a missing
        /// type.
        /// </summary>
        private IVector<EFloat> GetProbabilityVectorForSteadyState(IBufferProvider bufferProvider)
        {
            ILinearEquationSolver<EFloat> linearEquationSolver;
            if (!analysisConfiguration.AlgorithmType.HasValue)
            {
                throw new InvalidOperationException("Steady state analysis algorithm type is not specified");
            }
            linearEquationSolver = InitializeOuterLinearEquationSolver(bufferProvider);
            ExecuteAlgorithm(linearEquationSolver);

            // LU and the two group methods are rescaled by the reciprocal of the vector's sum.
            // With a raw sum of 4, every entry is multiplied by 0.25. The other solvers return
            // their vector as it comes.
            if (analysisConfiguration.AlgorithmType == AlgorithmType.Lu
                || analysisConfiguration.AlgorithmType == AlgorithmType.GroupGaussSeidel
                || analysisConfiguration.AlgorithmType == AlgorithmType.GroupJacobi)
            {
                linearEquationSolver.ResultVector.Scale(EFloat.One.Divide(linearEquationSolver.ResultVector.Sum(), precisionContext).ToDouble());
            }

            return linearEquationSolver.ResultVector;
        }

        /// <summary>
        /// Picks the transient solver from AlgorithmType. Both accepted methods need Tolerance, and
        /// any other type, including the steady-state solvers, throws.
        /// </summary>
        private IVector<EFloat> GetProbabilityVectorForTransient(IBufferProvider bufferProvider)
        {
            if (!analysisConfiguration.AlgorithmType.HasValue)
            {
                throw new InvalidOperationException("Transient analysis algorithm type is not specified");
            }
            if(analysisConfiguration.AlgorithmType == AlgorithmType.Uniformization)
            {
                if (!analysisConfiguration.Tolerance.HasValue)
                {
                    throw new InvalidOperationException("Tolerance for the Uniformization algorithm is not specified");
                }
                UniformizationOfHighPrecision uniformizationAlgorithm = InitializeUniformization(bufferProvider, false);
                ExecuteAlgorithm(uniformizationAlgorithm);
                return uniformizationAlgorithm.ResultDistribution;
            }
            if (analysisConfiguration.AlgorithmType == AlgorithmType.Trbdf2)
            {
                if (!analysisConfiguration.Tolerance.HasValue)
                {
                    throw new InvalidOperationException("Tolerance for the TR-BDF2 algorithm is not specified");
                }
                TrBdf2OfHighPrecision trBdf2Algorithm = InitializeTrbdf2(bufferProvider);
                ExecuteAlgorithm(trBdf2Algorithm);
                return trBdf2Algorithm.ResultDistribution;
            }
            throw new InvalidOperationException("Unknown transient analysis algorithm type: " + analysisConfiguration.AlgorithmType);
        }

        /// <summary>
        /// Accumulated probabilities always come from uniformization with IsAccumulated set,
        /// regardless of the configured transient algorithm. Tolerance is checked here because the
        /// initializer reads Tolerance.Value.
        /// </summary>
        private IVector<EFloat> GetAccumulatedProbabilityVectorForTransient(IBufferProvider bufferProvider)
        {
            if (!analysisConfiguration.Tolerance.HasValue)
            {
                throw new InvalidOperationException("Tolerance for the Uniformization algorithm is not specified");
            }
            UniformizationOfHighPrecision uniformizationAlgorithm = InitializeUniformization(bufferProvider, true);
            ExecuteAlgorithm(uniformizationAlgorithm);
            return uniformizationAlgorithm.ResultDistribution;
        }

        /// <summary>
        /// Dispatches on the inner or the outer algorithm type and returns null for an unset or
        /// unrecognized value. The calling wrapper turns that null into an exception with a
        /// matching message.
        /// </summary>
        private ILinearEquationSolver<EFloat> InitializeLinearEquationSolver(IBufferProvider bufferProvider, bool inner, bool silent)
        {
            AlgorithmType? type = inner ? analysisConfiguration.InnerAlgorithmType : analysisConfiguration.AlgorithmType;
            if (type.HasValue)
            {
                switch (type.GetValueOrDefault())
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
                        // Group Gauss-Seidel receives one inner solver built from
                        // InnerAlgorithmType. Group Jacobi, below, receives a factory instead.
                        return InitializeGroupGaussSeidelIteration(bufferProvider, InitializeInnerLinearEquationSolver(bufferProvider, "Gauss-Seidel"));
                    case AlgorithmType.GroupJacobi:
                        return InitializeGroupJacobiIteration(bufferProvider);
                }
            }
            return null;
        }

        /// <summary>
        /// Turns a null solver into an exception, then checks the group methods' extra
        /// requirements. Both need InnerAlgorithmType plus at least one of Tolerance or
        /// MaxIterations.
        /// </summary>
        private ILinearEquationSolver<EFloat> InitializeOuterLinearEquationSolver(IBufferProvider bufferProvider, bool silent = false)
        {
            ILinearEquationSolver<EFloat> linearEquationSolver = InitializeLinearEquationSolver(bufferProvider, inner: false, silent);
            if (linearEquationSolver == null)
            {
                throw new InvalidOperationException("Unknown steady state analysis algorithm type " + analysisConfiguration.AlgorithmType);
            }
            if (analysisConfiguration.AlgorithmType == AlgorithmType.GroupGaussSeidel)
            {
                if (!analysisConfiguration.InnerAlgorithmType.HasValue)
                {
                    throw new InvalidOperationException("Steady state analysis inner algorithm type for group Gauss-Seidel iteration is not specified");
                }
                CheckToleranceAndMaxIteration("Group Gauss-Seidel");
                ILinearEquationSolver<EFloat> innerLinearEquationSolver = InitializeInnerLinearEquationSolver(bufferProvider, "Gauss-Seidel");
                ((GroupGaussSeidelIterationOfHighPrecision)linearEquationSolver).InnerLinearEquationSolver = innerLinearEquationSolver;
            }
            else if (analysisConfiguration.AlgorithmType == AlgorithmType.GroupJacobi)
            {
                if (!analysisConfiguration.InnerAlgorithmType.HasValue)
                {
                    throw new InvalidOperationException("Steady state analysis algorithm type for group Jacobi iteration is not specified");
                }
                CheckToleranceAndMaxIteration("Group Jacobi");
            }
            return linearEquationSolver;
        }

        /// <summary>
        /// Inner solvers are silent by default. The error message names the enclosing algorithm
        /// passed in, so a bad inner type reports which outer method needed it.
        /// </summary>
        private ILinearEquationSolver<EFloat> InitializeInnerLinearEquationSolver(IBufferProvider bufferProvider, string algorithm, bool silent = true)
        {
            ILinearEquationSolver<EFloat> linearEquationSolver = InitializeLinearEquationSolver(bufferProvider, inner: true, silent);
            if (linearEquationSolver == null)
            {
                throw new InvalidOperationException("Unknown steady state analysis inner algorithm type for group " + algorithm + " iteration: " + analysisConfiguration.InnerAlgorithmType);
            }
            return linearEquationSolver;
        }

        /// <summary>
        /// Reads toEddBlock, macroStateFinder and the exploration's local state transitions. It may
        /// only be built after the block Kronecker branch of symbolic composing has set them, or
        /// after a parent has copied them into a child.
        /// </summary>
        private HighPrecisionEddBlockKroneckerGeneratorMatrixComposerAlgorithm InitializeEddBlockKroneckerGeneratorMatrixComposerAlgorithm(IBufferProvider bufferProvider, ITransitionRateProvider<EFloat> rateProvider, bool silent = false)
        {
            HighPrecisionEddBlockKroneckerGeneratorMatrixComposerAlgorithm eddBlockKroneckerGeneratorMatrixComposerAlgorithm = new HighPrecisionEddBlockKroneckerGeneratorMatrixComposerAlgorithm
            {
                TransitionRateProvider = rateProvider,
                PrecisionContext = precisionContext,
                MacroStateSpace = toEddBlock.StateSpace,
                LocalStateTransitions = symbolicStateSpaceAlgorithm.LocalStateTransitions,
                LocalMacroStates = macroStateFinder.LocalMacroStates,
                CancellationToken = token,
                OutputBufferProvider = bufferProvider,
                ProgressReporter = silent ? new NullProgressReporter("Symbolic Macro States") : progressReporter.GetNew("Symbolic Macro States")
            };
            return eddBlockKroneckerGeneratorMatrixComposerAlgorithm;
        }

        /// <summary>
        /// Works on the converted MDD from its micro root. Its MacroMddRoot and LocalMacroStates
        /// feed the EDD builder and the block Kronecker composer.
        /// </summary>
        private MddMacroStateFinder InitializeMddMacroStateFinder(MddConverterAlgorithm toZetaMdd, bool silent = false)
        {
            MddMacroStateFinder macroStateFinder = new MddMacroStateFinder
            {
                MddGraph = toZetaMdd.ConvertedMdd,
                MicroMddRoot = toZetaMdd.ConvertedRoot,
                CancellationToken = token,
                ProgressReporter = (silent ? new NullProgressReporter("Symbolic Block Generator") : progressReporter.GetNew("Symbolic Block Generator"))
            };
            return macroStateFinder;
        }

        /// <summary>
        /// Reads toEddSparse.StateSpace, so the sparse EDD builder must have run first.
        /// </summary>
        private HighPrecisionEddSparseGeneratorMatrixComposerAlgorithm InitializeEddSparseGeneratorMatrixComposerAlgorithm(IBufferProvider bufferProvider, ITransitionRateProvider<EFloat> rateProvider, bool silent = false)
        {
            HighPrecisionEddSparseGeneratorMatrixComposerAlgorithm eddSparseGeneratorMatrixComposerAlgorithm = new HighPrecisionEddSparseGeneratorMatrixComposerAlgorithm
            {
                TransitionRateProvider = rateProvider,
                PrecisionContext = precisionContext,
                StateSpace = toEddSparse.StateSpace,
                LocalStateTransitions = symbolicStateSpaceAlgorithm.LocalStateTransitions,
                OutputBufferProvider = bufferProvider,
                ProgressReporter = (silent ? new NullProgressReporter("Symbolic Sparse Generator") : progressReporter.GetNew("Symbolic Sparse Generator")),
                CancellationToken = token
            };
            return eddSparseGeneratorMatrixComposerAlgorithm;
        }

        /// <summary>
        /// This overload indexes the converted micro MDD, which is the sparse path.
        /// </summary>
        private LexicographicIndexMapEddBuilder InitializeLexicographicIndexMapEddBuilder(MddConverterAlgorithm toZetaMdd, bool silent = false)
        {
            LexicographicIndexMapEddBuilder lexicographicIndexMapEddBuilder = new LexicographicIndexMapEddBuilder
            {
                MddToConvert = toZetaMdd.ConvertedMdd,
                RootToConvert = toZetaMdd.ConvertedRoot,
                ProgressReporter = (silent ? new NullProgressReporter("EDD Converter") : progressReporter.GetNew("EDD Converter")),
                CancellationToken = token
            };
            return lexicographicIndexMapEddBuilder;
        }

        /// <summary>
        /// This overload indexes the macro MDD produced by the macro-state finder, which is the
        /// block Kronecker path.
        /// </summary>
        private LexicographicIndexMapEddBuilder InitializeLexicographicIndexMapEddBuilder(MddMacroStateFinder macroStateFinder, bool silent = false)
        {
            LexicographicIndexMapEddBuilder lexicographicIndexMapEddBuilder = new LexicographicIndexMapEddBuilder
            {
                MddToConvert = macroStateFinder.MddGraph,
                RootToConvert = macroStateFinder.MacroMddRoot,
                ProgressReporter = (silent ? new NullProgressReporter("EDD Converter") : progressReporter.GetNew("EDD Converter")),
                CancellationToken = token
            };
            return lexicographicIndexMapEddBuilder;
        }

        /// <summary>
        /// Converts the exploration MDD. Apart from generator composing, the CTL evaluator is also
        /// given its own silent instance.
        /// </summary>
        private MddConverterAlgorithm InitializeMddConverterAlgorithm(bool silent = false)
        {
            MddConverterAlgorithm mddConverterAlgorithm = new MddConverterAlgorithm
            {
                PetriToolMdd = symbolicStateSpaceAlgorithm.Mdd,
                ProgressReporter = (silent ? new NullProgressReporter("MDD Converter") : progressReporter.GetNew("MDD Converter")),
                CancellationToken = token
            };
            return mddConverterAlgorithm;
        }

        /// <summary>
        /// Symbolic exploration works on the input net and the configured partitions as given, and
        /// reads neither the converted net nor the converted partitions.
        /// </summary>
        private SymbolicStateSpaceExplorationAlgorithm InitializeSymbolicStateSpaceExplorationAlgorithm(bool silent = false)
        {
            SymbolicStateSpaceExplorationAlgorithm symbolicStateSpaceExplorationAlgorithm = new SymbolicStateSpaceExplorationAlgorithm
            {
                PetriNet = welsatroPetriNet,
                Partitions = analysisConfiguration.Partitions,
                ProgressReporter = (silent ? new NullProgressReporter("Symbolic State Space") : progressReporter.GetNew("Symbolic State Space")),
                CancellationToken = token
            };
            return symbolicStateSpaceExplorationAlgorithm;
        }

        /// <summary>
        /// Reads the explicit model and component state spaces plus the macro-state search results,
        /// so macroSearchAlgorithm must already be set and executed.
        /// </summary>
        private BlockKroneckerHighPrecisionGeneratorMatrixComposerAlgorithm InitializeBlockKroneckerGeneratorMatrixComposerAlgorithm(IBufferProvider bufferProvider, ITransitionRateProvider<EFloat> rateProvider, bool silent = false)
        {
            BlockKroneckerHighPrecisionGeneratorMatrixComposerAlgorithm blockKroneckerGeneratorMatrixComposerAlgorithm = new BlockKroneckerHighPrecisionGeneratorMatrixComposerAlgorithm
            {
                TransitionRateProvider = rateProvider,
                PrecisionContext = precisionContext,
                ModelStateSpace = explicitStateSpaceAlgorithm.ModelStateSpace,
                ComponentStateSpaces = explicitStateSpaceAlgorithm.ComponentStateSpaces,
                ComponentMacroMappings = macroSearchAlgorithm.ComponentMacroMappings,
                MacroStateSpaceIndexer = macroSearchAlgorithm.MacroStateSpaceIndexer,
                MacroStateSpaceReachability = macroSearchAlgorithm.MacroStateSpaceReachability,
                OutputBufferProvider = bufferProvider,
                ProgressReporter = (silent ? new NullProgressReporter("Explicit Block-Kronecker Generator") : progressReporter.GetNew("Explicit Block-Kronecker Generator")),
                CancellationToken = token
            };
            return blockKroneckerGeneratorMatrixComposerAlgorithm;
        }

        /// <summary>
        /// Explicit exploration runs on the converted net with the converted partitions.
        /// </summary>
        private StateSpaceExplorationAlgorithm InitializeExplicitStateSpaceAlgorithm(bool silent = false)
        {
            StateSpaceExplorationAlgorithm stateSpaceExplorationAlgorithm = new StateSpaceExplorationAlgorithm
            {
                PetriNet = petriNet,
                PlacePartitions = partitions,
                ProgressReporter = (silent ? new NullProgressReporter("Explicit State Space") : progressReporter.GetNew("Explicit State Space")),
                CancellationToken = token
            };
            return stateSpaceExplorationAlgorithm;
        }

        private ExplicitHighPrecisionGeneratorMatrixComposerAlgorithm InitializeExplicitGeneratorMatrixComposerAlgorithm(IBufferProvider bufferProvider, ITransitionRateProvider<EFloat> rateProvider, bool silent = false)
        {
            ExplicitHighPrecisionGeneratorMatrixComposerAlgorithm explicitGeneratorMatrixComposerAlgorithm = new ExplicitHighPrecisionGeneratorMatrixComposerAlgorithm
            {
                TransitionRateProvider = rateProvider,
                PrecisionContext = precisionContext,
                ModelStateSpace = explicitStateSpaceAlgorithm.ModelStateSpace,
                CreateDenseMatrix = (analysisConfiguration.GeneratorType == GeneratorType.Dense),
                OutputBufferProvider = bufferProvider,
                ProgressReporter = (silent ? new NullProgressReporter("Explicit Matrix Generator") : progressReporter.GetNew("Explicit Matrix Generator")),
                CancellationToken = token
            };
            return explicitGeneratorMatrixComposerAlgorithm;
        }

        /// <summary>
        /// Reads the explicit model and component state spaces. Its results stay in
        /// macroSearchAlgorithm for the micro-macro iterator and the block Kronecker composer.
        /// </summary>
        private MacroStateSearchAlgorithm InitializeMacroStateSearchAlgorithm(bool silent = false)
        {
            MacroStateSearchAlgorithm macroStateSearchAlgorithm = new MacroStateSearchAlgorithm
            {
                ModelStateSpace = explicitStateSpaceAlgorithm.ModelStateSpace,
                ComponentStateSpaces = explicitStateSpaceAlgorithm.ComponentStateSpaces,
                ProgressReporter = (silent ? new NullProgressReporter("Explicit Macro States") : progressReporter.GetNew("Explicit Macro States")),
                CancellationToken = token
            };
            return macroStateSearchAlgorithm;
        }

        /// <summary>
        /// TR-BDF2 needs an inner linear solver from InnerAlgorithmType, and it makes further
        /// buffers through the shared factory.
        /// </summary>
        private TrBdf2OfHighPrecision InitializeTrbdf2(IBufferProvider bufferProvider, bool silent = false)
        {
            TrBdf2OfHighPrecision trBdf2OfHighPrecision = new TrBdf2OfHighPrecision
            {
                GeneratorMatrix = generatorMatrix,
                PrecisionContext = precisionContext,
                Time = analysisConfiguration.TransientTime.Value,
                Tolerance = analysisConfiguration.Tolerance.Value,
                ProgressReporter = (silent ? new NullProgressReporter("TR-BDF2") : progressReporter.GetNew("TR-BDF2")),
                BufferProviderFactory = globalBufferProviderFactory,
                CancellationToken = token,
                InnerLinearEquationSolver = InitializeInnerLinearEquationSolver(bufferProvider, "TR-BDF2")
            };
            // The initial distribution is a vector from the main provider with the entry for state
            // index 0 set to one.
            trBdf2OfHighPrecision.InitialDistribution = bufferProvider.GetLeftCompatibleVector(generatorMatrix);
            trBdf2OfHighPrecision.InitialDistribution[0L] = EFloat.One;
            return trBdf2OfHighPrecision;
        }

        /// <summary>
        /// accumulate selects between the instantaneous and the accumulated result at
        /// TransientTime. Callers check that TransientTime and Tolerance have values before
        /// calling.
        /// </summary>
        private UniformizationOfHighPrecision InitializeUniformization(IBufferProvider bufferProvider, bool accumulate, bool silent = false)
        {
            UniformizationOfHighPrecision uniformizationOfHighPrecision = new UniformizationOfHighPrecision
            {
                GeneratorMatrix = generatorMatrix,
                PrecisionContext = precisionContext,
                Time = analysisConfiguration.TransientTime.Value,
                Tolerance = analysisConfiguration.Tolerance.Value,
                IsAccumulated = accumulate,
                ProgressReporter = (silent ? new NullProgressReporter("Uniformization") : progressReporter.GetNew("Uniformization")),
                BufferProviderFactory = globalBufferProviderFactory,
                CancellationToken = token
            };
            // Same start as TR-BDF2: a provider vector with entry 0 set to one.
            uniformizationOfHighPrecision.InitialDistribution = bufferProvider.GetLeftCompatibleVector(generatorMatrix);
            uniformizationOfHighPrecision.InitialDistribution[0L] = EFloat.One;
            return uniformizationOfHighPrecision;
        }

        /// <summary>
        /// Group Jacobi needs a block generator: the cast to IBlockMatrix throws
        /// InvalidCastException otherwise, and the zero right vector is split into pieces matching
        /// the column block lengths. The factory creates a new inner solver each time it is
        /// invoked.
        /// </summary>
        private GroupJacobiIterationOfHighPrecision InitializeGroupJacobiIteration(IBufferProvider bufferProvider, bool silent = false)
        {
            GroupJacobiIterationOfHighPrecision groupJacobiIterationOfHighPrecision = new GroupJacobiIterationOfHighPrecision
            {
                BufferProviderFactory = new DisposingBufferProviderFactory(),
                PrecisionContext = precisionContext,
                InnerLinearEquationSolverFactory = Factory.Func(() => InitializeInnerLinearEquationSolver(bufferProvider, "Jacobi")),
                Matrix = generatorMatrix,
                RightVector = Vectors.Constant(generatorMatrix.Rows, EFloat.Zero).Split(((IBlockMatrix<EFloat>)generatorMatrix).ColumnBlockLengths.ToArray()),
                InitialGuess = bufferProvider.GetLeftCompatibleVector(generatorMatrix),
                Tolerance = analysisConfiguration.Tolerance,
                MaxIterations = analysisConfiguration.MaxIterations,
                ConvergenceRequired = true,
                ProgressReporter = (silent ? new NullProgressReporter("Group Jacobi") : progressReporter.GetNew("Group Jacobi")),
                CancellationToken = token
            };
            // The initial guess is overwritten with the uniform distribution, one over the row
            // count per state. With 5 states every entry is 0.2.
            Vectors.Set(groupJacobiIterationOfHighPrecision.InitialGuess, Vectors.Constant(generatorMatrix.Rows, EFloat.One.Divide(EFloat.FromInt64(generatorMatrix.Rows), precisionContext)));
            return groupJacobiIterationOfHighPrecision;
        }

        /// <summary>
        /// Same structure as group Jacobi, but with a single inner solver passed in and the shared
        /// buffer provider factory. It carries the same block-matrix cast requirement.
        /// </summary>
        private GroupGaussSeidelIterationOfHighPrecision InitializeGroupGaussSeidelIteration(IBufferProvider bufferProvider, ILinearEquationSolver<EFloat> innerSolver, bool silent = false)
        {
            GroupGaussSeidelIterationOfHighPrecision groupGaussSeidelIterationOfHighPrecision = new GroupGaussSeidelIterationOfHighPrecision
            {
                BufferProviderFactory = globalBufferProviderFactory,
                PrecisionContext = precisionContext,
                InnerLinearEquationSolver = innerSolver,
                Matrix = generatorMatrix,
                RightVector = Vectors.Constant(generatorMatrix.Rows, EFloat.Zero).Split(((IBlockMatrix<EFloat>)generatorMatrix).ColumnBlockLengths.ToArray()),
                InitialGuess = bufferProvider.GetLeftCompatibleVector(generatorMatrix),
                Tolerance = analysisConfiguration.Tolerance,
                MaxIterations = analysisConfiguration.MaxIterations,
                ConvergenceRequired = true,
                ProgressReporter = (silent ? new NullProgressReporter("Group Gauss-Seidel") : progressReporter.GetNew("Group Gauss-Seidel")),
                CancellationToken = token
            };
            Vectors.Set(groupGaussSeidelIterationOfHighPrecision.InitialGuess, Vectors.Constant(generatorMatrix.Rows, EFloat.One.Divide(EFloat.FromInt64(generatorMatrix.Rows), precisionContext)));
            return groupGaussSeidelIterationOfHighPrecision;
        }

        /// <summary>
        /// In inner mode the LU solver gets no right vector and no initial guess. In outer mode it
        /// uses a zero right vector sized by the column count and the uniform start vector.
        /// </summary>
        private LuLinearEquationSolverOfHighPrecision InitializeLuLinearEquationSolver(IBufferProvider bufferProvider, bool inner = false, bool silent = false)
        {
            LuLinearEquationSolverOfHighPrecision luLinearEquationSolverOfHighPrecision = new LuLinearEquationSolverOfHighPrecision
            {
                BufferProviderFactory = globalBufferProviderFactory,
                Matrix = generatorMatrix,
                PrecisionContext = precisionContext,
                RightVector = (inner ? null : Vectors.Constant(generatorMatrix.Columns, EFloat.Zero)),
                InitialGuess = (inner ? null : Vectors.Set(bufferProvider.GetLeftCompatibleVector(generatorMatrix), Vectors.Constant(generatorMatrix.Rows, EFloat.One.Divide(EFloat.FromInt64(generatorMatrix.Rows), precisionContext)))),
                ProgressReporter = (silent ? new NullProgressReporter("LU Solver") : progressReporter.GetNew("LU Solver")),
                CancellationToken = token
            };
            // Factorization is delegated to a separate LU decomposition algorithm attached to the
            // solver. Its progress reporter follows the same silent flag.
            LuDecompositionAlgorithmOfHighPrecision luDecompositionAlgorithmOfHighPrecision = new LuDecompositionAlgorithmOfHighPrecision
            {
                PrecisionContext = precisionContext,
                CancellationToken = token
            };
            luDecompositionAlgorithmOfHighPrecision.ProgressReporter = (silent ? new NullProgressReporter("LU Decomposition") : progressReporter.GetNew("LU Decomposition"));
            luLinearEquationSolverOfHighPrecision.LuDecompositionAlgorithm = luDecompositionAlgorithmOfHighPrecision;
            return luLinearEquationSolverOfHighPrecision;
        }

        /// <summary>
        /// Each iterative initializer first checks that a tolerance or an iteration limit exists.
        /// It then takes tolerance, limit and convergence requirement from the inner or the outer
        /// settings. Outer solvers must converge, while inner ones need not.
        /// </summary>
        private PowerIterationOfHighPrecision InitializePowerIteration(IBufferProvider bufferProvider, bool inner = false, bool silent = false)
        {
            if (inner)
            {
                CheckInnerToleranceAndMaxIteration("Power");
            }
            else
            {
                CheckToleranceAndMaxIteration("Power");
            }
            PowerIterationOfHighPrecision powerIterationOfHighPrecision = new PowerIterationOfHighPrecision
            {
                BufferProviderFactory = globalBufferProviderFactory,
                PrecisionContext = precisionContext,
                Matrix = generatorMatrix,
                RightVector = (inner ? null : Vectors.Constant(generatorMatrix.Columns, EFloat.Zero)),
                InitialGuess = (inner ? null : Vectors.Set(bufferProvider.GetLeftCompatibleVector(generatorMatrix), Vectors.Constant(generatorMatrix.Rows, EFloat.One.Divide(EFloat.FromInt64(generatorMatrix.Rows), precisionContext)))),
                Tolerance = (inner ? analysisConfiguration.InnerTolerance : analysisConfiguration.Tolerance),
                MaxIterations = (inner ? analysisConfiguration.InnerMaxIterations : analysisConfiguration.MaxIterations),
                ConvergenceRequired = !inner,
                ProgressReporter = (silent ? new NullProgressReporter("Power") : progressReporter.GetNew("Power")),
                CancellationToken = token
            };
            return powerIterationOfHighPrecision;
        }

        /// <summary>
        /// Jacobi and Gauss-Seidel receive the generator converted by ToNormalizedLinearSystem,
        /// plus a right vector from IdentityOfHighPrecision built from the column count and the
        /// last column index. The other solvers instead take the raw generator with a zero right
        /// vector.
        /// </summary>
        private JacobiIterationOfHighPrecision InitializeJacobiIteration(IBufferProvider bufferProvider, bool inner = false, bool silent = false)
        {
            if (inner)
            {
                CheckInnerToleranceAndMaxIteration("Jacobi");
            }
            else
            {
                CheckToleranceAndMaxIteration("Jacobi");
            }
            JacobiIterationOfHighPrecision jacobiIterationOfHighPrecision = new JacobiIterationOfHighPrecision
            {
                BufferProviderFactory = globalBufferProviderFactory,
                PrecisionContext = precisionContext,
                Matrix = (inner ? null : generatorMatrix.ToNormalizedLinearSystem()),
                RightVector = ((!inner) ? Vectors.IdentityOfHighPrecision(generatorMatrix.Columns, generatorMatrix.Columns - 1L) : null),
                InitialGuess = (inner ? null : Vectors.Set(bufferProvider.GetLeftCompatibleVector(generatorMatrix), Vectors.Constant(generatorMatrix.Rows, EFloat.One.Divide(EFloat.FromInt64(generatorMatrix.Rows), precisionContext)))),
                Tolerance = (inner ? analysisConfiguration.InnerTolerance : analysisConfiguration.Tolerance),
                MaxIterations = (inner ? analysisConfiguration.InnerMaxIterations : analysisConfiguration.MaxIterations),
                ConvergenceRequired = !inner,
                ProgressReporter = (silent ? (new NullProgressReporter("Jacobi") as IProgressReporter) : progressReporter.GetNew("Jacobi")),
                CancellationToken = token
            };
            return jacobiIterationOfHighPrecision;
        }

        /// <summary>
        /// Same construction as Jacobi, with matrix, right vector and initial guess left null in
        /// inner mode.
        /// </summary>
        private GaussSeidelIterationOfHighPrecision InitializeGaussSeidelIteration(IBufferProvider bufferProvider, bool inner = false, bool silent = false)
        {
            if (inner)
            {
                CheckInnerToleranceAndMaxIteration("Gauss-Seidel");
            }
            else
            {
                CheckToleranceAndMaxIteration("Gauss-Seidel");
            }
            GaussSeidelIterationOfHighPrecision gaussSeidelIterationOfHighPrecision = new GaussSeidelIterationOfHighPrecision
            {
                Matrix = ((!inner) ? generatorMatrix.ToNormalizedLinearSystem() : null),
                PrecisionContext = precisionContext,
                RightVector = (inner ? null : Vectors.IdentityOfHighPrecision(generatorMatrix.Columns, generatorMatrix.Columns - 1L)),
                InitialGuess = (inner ? null : Vectors.Set(bufferProvider.GetLeftCompatibleVector(generatorMatrix), Vectors.Constant(generatorMatrix.Rows, EFloat.One.Divide(EFloat.FromInt64(generatorMatrix.Rows), precisionContext)))),
                Tolerance = (inner ? analysisConfiguration.InnerTolerance : analysisConfiguration.Tolerance),
                MaxIterations = (inner ? analysisConfiguration.InnerMaxIterations : analysisConfiguration.MaxIterations),
                ConvergenceRequired = !inner,
                ProgressReporter = (silent ? new NullProgressReporter("Gauss-Seidel") : progressReporter.GetNew("Gauss-Seidel")),
                CancellationToken = token
            };
            return gaussSeidelIterationOfHighPrecision;
        }

        /// <summary>
        /// BiCGSTAB takes the raw generator, a zero right vector and the uniform initial guess in
        /// outer mode.
        /// </summary>
        private BicgstabIterationOfHighPrecision InitializeBicgstabIteration(IBufferProvider bufferProvider, bool inner = false, bool silent = false)
        {
            if (inner)
            {
                CheckInnerToleranceAndMaxIteration("BiCGSTAB");
            }
            else
            {
                CheckToleranceAndMaxIteration("BiCGSTAB");
            }
            BicgstabIterationOfHighPrecision bicgstabIterationOfHighPrecision = new BicgstabIterationOfHighPrecision
            {
                Matrix = (inner ? null : generatorMatrix),
                PrecisionContext = precisionContext,
                BufferProviderFactory = globalBufferProviderFactory,
                InitialGuess = (inner ? null : Vectors.Set(bufferProvider.GetLeftCompatibleVector(generatorMatrix), Vectors.Constant(generatorMatrix.Rows, EFloat.One.Divide(EFloat.FromInt64(generatorMatrix.Rows), precisionContext)))),
                RightVector = (inner ? null : Vectors.Constant(generatorMatrix.Columns, EFloat.Zero)),
                Tolerance = (inner ? analysisConfiguration.InnerTolerance : analysisConfiguration.Tolerance),
                MaxIterations = (inner ? analysisConfiguration.InnerMaxIterations : analysisConfiguration.MaxIterations),
                ConvergenceRequired = !inner,
                ProgressReporter = (silent ? new NullProgressReporter("BiCGSTAB") : progressReporter.GetNew("BiCGSTAB")),
                CancellationToken = token
            };
            return bicgstabIterationOfHighPrecision;
        }

        /// <summary>
        /// GBiCGSTAB also needs a shadow space size and a minimizer degree from the matching inner
        /// or outer settings. Its inner solver is always a silent inner-mode LU solver.
        /// </summary>
        private GBicgstabIterationOfHighPrecision InitializeGBicgstabIteration(IBufferProvider bufferProvider, bool inner = false, bool silent = false)
        {
            if (inner)
            {
                CheckInnerToleranceAndMaxIteration("GBiCGSTAB");
            }
            else
            {
                CheckToleranceAndMaxIteration("GBiCGSTAB");
            }
            int? shadowSpaceSize = inner ? analysisConfiguration.InnerShadowSpaceSize : analysisConfiguration.ShadowSpaceSize;
            if (!shadowSpaceSize.HasValue)
            {
                throw new InvalidOperationException("No shadow space size is provided for the GBiCGSTAB algorithm");
            }
            int? minimizerDegree = inner ? analysisConfiguration.InnerMinimizerDegree : analysisConfiguration.MinimizerDegree;
            if (!minimizerDegree.HasValue)
            {
                throw new InvalidOperationException("No minimizer polynomial degree is provided for the GBiCGSTAB algorithm");
            }
            GBicgstabIterationOfHighPrecision gBicgstabIterationOfHighPrecision = new GBicgstabIterationOfHighPrecision
            {
                Matrix = (inner ? null : generatorMatrix),
                PrecisionContext = precisionContext,
                BufferProviderFactory = globalBufferProviderFactory,
                InnerSolver = InitializeLuLinearEquationSolver(bufferProvider, inner: true, silent: true),
                InitialGuess = (inner ? null : Vectors.Set(bufferProvider.GetLeftCompatibleVector(generatorMatrix), Vectors.Constant(generatorMatrix.Rows, EFloat.One.Divide(EFloat.FromInt64(generatorMatrix.Rows), precisionContext)))),
                RightVector = (inner ? null : Vectors.Constant(generatorMatrix.Columns, EFloat.Zero)),
                Tolerance = (inner ? analysisConfiguration.InnerTolerance : analysisConfiguration.Tolerance),
                MaxIterations = (inner ? analysisConfiguration.InnerMaxIterations : analysisConfiguration.MaxIterations),
                ConvergenceRequired = !inner,
                ShadowSpaceSize = shadowSpaceSize.Value,
                MinimizerDegree = minimizerDegree.Value,
                ProgressReporter = (silent ? new NullProgressReporter("GBiCGSTAB") : progressReporter.GetNew("GBiCGSTAB")),
                CancellationToken = token
            };
            return gBicgstabIterationOfHighPrecision;
        }

        /// <summary>
        /// Same requirements and construction as GBiCGSTAB, with its own error messages.
        /// </summary>
        private IdrStabIterationOfHighPrecision InitializeIdrStabIteration(IBufferProvider bufferProvider, bool inner = false, bool silent = false)
        {
            if (inner)
            {
                CheckInnerToleranceAndMaxIteration("IDRSTAB");
            }
            else
            {
                CheckToleranceAndMaxIteration("IDRSTAB");
            }
            int? shadowSpaceSize = inner ? analysisConfiguration.InnerShadowSpaceSize : analysisConfiguration.ShadowSpaceSize;
            if (!shadowSpaceSize.HasValue)
            {
                throw new InvalidOperationException("No shadow space size is provided for the IDRSTAB algorithm");
            }
            int? minimizerDegree = inner ? analysisConfiguration.InnerMinimizerDegree : analysisConfiguration.MinimizerDegree;
            if (!minimizerDegree.HasValue)
            {
                throw new InvalidOperationException("No minimizer polynomial degree is provided for the IDRSTAB algorithm");
            }
            IdrStabIterationOfHighPrecision idrStabIterationOfHighPrecision = new IdrStabIterationOfHighPrecision
            {
                Matrix = (inner ? null : generatorMatrix),
                PrecisionContext = precisionContext,
                BufferProviderFactory = globalBufferProviderFactory,
                InnerSolver = InitializeLuLinearEquationSolver(bufferProvider, inner: true, silent: true),
                InitialGuess = (inner ? null : Vectors.Set(bufferProvider.GetLeftCompatibleVector(generatorMatrix), Vectors.Constant(generatorMatrix.Rows, EFloat.One.Divide(EFloat.FromInt64(generatorMatrix.Rows), precisionContext)))),
                RightVector = (inner ? null : Vectors.Constant(generatorMatrix.Columns, EFloat.Zero)),
                Tolerance = (inner ? analysisConfiguration.InnerTolerance : analysisConfiguration.Tolerance),
                MaxIterations = (inner ? analysisConfiguration.InnerMaxIterations : analysisConfiguration.MaxIterations),
                ConvergenceRequired = !inner,
                ShadowSpaceSize = shadowSpaceSize.Value,
                MinimizerDegree = minimizerDegree.Value,
                ProgressReporter = (silent ? new NullProgressReporter("IDRSTAB") : progressReporter.GetNew("IDRSTAB")),
                CancellationToken = token
            };
            return idrStabIterationOfHighPrecision;
        }

        /// <summary>
        /// Reads symbolicStateSpaceAlgorithm and zetaMddGraph, so it may only be built after the
        /// symbolic generator step. It gets its own silent MDD converter instance.
        /// </summary>
        private EvaluateCtlExpressionAlgorithm InitializeEvaluateCtlExpressionAlgorithm()
        {
            EvaluateCtlExpressionAlgorithm evaluateCtlExpressionAlgorithm = new EvaluateCtlExpressionAlgorithm
            {
                PetriToolKmGroups = symbolicStateSpaceAlgorithm.KmGroups,
                TargetMddGraph = zetaMddGraph,
                PetriToolStateSpaceMdd = symbolicStateSpaceAlgorithm.Mdd,
                PetriNet = welsatroPetriNet,
                MddConverterAlgorithm = InitializeMddConverterAlgorithm(silent: true),
                ProgressReporter = progressReporter.GetNew("Evaluate CTL"),
                CancellationToken = token
            };
            return evaluateCtlExpressionAlgorithm;
        }

        /// <summary>
        /// Instantaneous and accumulated event configurations are merged into one set, so a
        /// configuration object listed in both is prepared only once.
        /// </summary>
        private CreateEventCtlMddsAndExpressionsAlgorithmOfHighPrecision InitializeCreateEventCtlMddsAndExpressionsAlgorithm(EvaluateCtlExpressionAlgorithm evaluateCtlExpressionAlgorithm)
        {
            HashSet<EventBasedRewardConfiguration> hashSet = new HashSet<EventBasedRewardConfiguration>(instantaneousEventBasedRewardConfigurations);
            hashSet.UnionWith(accumulatedEventBasedRewardConfigurations);
            CreateEventCtlMddsAndExpressionsAlgorithmOfHighPrecision createEventCtlMddsAndExpressionsAlgorithmOfHighPrecision = new CreateEventCtlMddsAndExpressionsAlgorithmOfHighPrecision
            {
                LocalMarkings = localMarkings,
                PetriNet = petriNet,
                VariableValues = variableValues,
                EvaluateCtlExpressionAlgorithm = evaluateCtlExpressionAlgorithm,
                SensitivitiesForRewards = (finiteDifferenceWorkflow ? null : sensitivitiesForRewards),
                EventBasedRewardConfigurations = hashSet.ToList(),
                ProgressReporter = progressReporter.GetNew("Expression Cache"),
                CancellationToken = token
            };
            return createEventCtlMddsAndExpressionsAlgorithmOfHighPrecision;
        }

        /// <summary>
        /// Same merge for state configurations. Accumulated state rewards are cached here too, so
        /// the accumulated pass later finds them.
        /// </summary>
        private CreateStateCtlMddsAndExpressionsAlgorithmOfHighPrecision InitializeCreateStateCtlMddsAndExpressionsAlgorithm(EvaluateCtlExpressionAlgorithm evaluateCtlExpressionAlgorithm)
        {
            HashSet<StateBasedRewardConfiguration> hashSet = new HashSet<StateBasedRewardConfiguration>(instantaneousStateBasedRewardConfigurations);
            hashSet.UnionWith(accumulatedStateBasedRewardConfigurations);
            CreateStateCtlMddsAndExpressionsAlgorithmOfHighPrecision createStateCtlMddsAndExpressionsAlgorithmOfHighPrecision = new CreateStateCtlMddsAndExpressionsAlgorithmOfHighPrecision
            {
                LocalMarkings = localMarkings,
                PetriNet = petriNet,
                VariableValues = variableValues,
                EvaluateCtlExpressionAlgorithm = evaluateCtlExpressionAlgorithm,
                StateBasedRewardConfigurations = hashSet.ToList(),
                SensitivitiesForRewards = (finiteDifferenceWorkflow ? null : sensitivitiesForRewards),
                ProgressReporter = progressReporter.GetNew("Expression Cache"),
                CancellationToken = token
            };
            return createStateCtlMddsAndExpressionsAlgorithmOfHighPrecision;
        }

        /// <summary>
        /// Computes event rewards from the symbolic state space and the event cache. Unlike the
        /// state calculator, it receives no rate or derivative providers.
        /// </summary>
        private EventRewardCalculationFromSymbolicStateSpaceAlgorithmOfHighPrecision IntializeSymbolicEventRewardCalculationAlgorithm()
        {
            EventRewardCalculationFromSymbolicStateSpaceAlgorithmOfHighPrecision eventRewardCalculationFromSymbolicStateSpaceAlgorithm = new EventRewardCalculationFromSymbolicStateSpaceAlgorithmOfHighPrecision
            {
                TransitionIdAndIndexMapping = transitionInfo,
                PrecisionContext = precisionContext,
                Cache = eventMddAndExpressionCache,
                SymbolicStateSpace = symbolicStateSpace,
                LocalStateTransitions = symbolicStateSpaceAlgorithm.LocalStateTransitions,
                ProgressReporter = progressReporter.GetNew("Symbolic Event Reward"),
                CancellationToken = token
            };
            return eventRewardCalculationFromSymbolicStateSpaceAlgorithm;
        }

        /// <summary>
        /// Receives both the main rate provider and the derivative providers, so one execution can
        /// return a reward together with its derivatives for the requested variables.
        /// </summary>
        private StateRewardCalculationFromSymbolicStateSpaceAlgorithmOfHighPrecision IntializeSymbolicStateRewardCalculationAlgorithm()
        {
            StateRewardCalculationFromSymbolicStateSpaceAlgorithmOfHighPrecision stateRewardCalculationFromSymbolicStateSpaceAlgorithm = new StateRewardCalculationFromSymbolicStateSpaceAlgorithmOfHighPrecision
            {
                TransitionRateProvider = transitionRateProvider,
                PrecisionContext = precisionContext,
                DerivateTransitionRateProviders = derivateRateProviders,
                TransitionIdAndIndexMapping = transitionInfo,
                Cache = stateMddAndExpressionCache,
                SymbolicStateSpace = symbolicStateSpace,
                LocalStateTransitions = symbolicStateSpaceAlgorithm.LocalStateTransitions,
                ProgressReporter = progressReporter.GetNew("Symbolic State Reward"),
                CancellationToken = token
            };
            return stateRewardCalculationFromSymbolicStateSpaceAlgorithm;
        }

        /// <summary>
        /// Holds the live reward dictionaries by reference, so it sees every reward computed before
        /// it runs.
        /// </summary>
        private ComplexRewardCalculationAlgorithmOfHighPrecision InitializeComplexRewardCalculationAlgorithm()
        {
            ComplexRewardCalculationAlgorithmOfHighPrecision complexRewardCalculationAlgorithmOfHighPrecision = new ComplexRewardCalculationAlgorithmOfHighPrecision
            {
                PrecisionContext = precisionContext,
                AccumulatedRewardValues = AccumulatedRewards,
                InstantaneousRewardValues = InstantaneousRewards,
                ProgressReporter = progressReporter.GetNew("Complex Reward"),
                VariableValues = variableValues,
                CancellationToken = token
            };
            return complexRewardCalculationAlgorithmOfHighPrecision;
        }

        /// <summary>
        /// Uses the iterator stored during generator composing plus per-component transitions. When
        /// ComponentStateSpaces is null, it falls back to a one-element array holding the model
        /// state space.
        /// </summary>
        private ExplicitRewardCalculationAlgorithmOfHighPrecision InitializeExplicitRewardCalculationAlgorithm()
        {
            ExplicitRewardCalculationAlgorithmOfHighPrecision explicitRewardCalculationAlgorithm = new ExplicitRewardCalculationAlgorithmOfHighPrecision
            {
                IncidenceMatrix = incidenceMatrix,
                PrecisionContext = precisionContext,
                StateSpaceIterator = explicitStateSpaceIterator,
                LocalMarkings = localMarkings,
                PlaceIdAndIndexMapping = placeInfo,
                TransitionIdAndIndexMapping = transitionInfo,
                TransitionRateProvider = transitionRateProvider,
                DerivateTransitionRateProviders = derivateRateProviders,
                StateTransitions = new ExplicitLocalStateTransitions(explicitStateSpaceAlgorithm.ComponentStateSpaces ?? new StateSpaceGraph[1]
                {
                    explicitStateSpaceAlgorithm.ModelStateSpace
                }),
                ProgressReporter = progressReporter.GetNew("Explicit Reward"),
                CancellationToken = token
            };
            return explicitRewardCalculationAlgorithm;
        }

        /// <summary>
        /// Evaluates state rewards into resultDictionary one configuration at a time, reusing a
        /// single algorithm instance. A non-null rewardDerivates makes rewards with requested
        /// sensitivities return derivatives, which are copied into
        /// rewardDerivates[reward][variable]. A failing reward is logged with its stack trace and
        /// skipped, and the remaining rewards still run. That includes a duplicate name rejected by
        /// Dictionary.Add.
        /// </summary>
        private void CalculateStateRewards(IVector<EFloat> inputVector, Dictionary<string, EFloat> resultDictionary, List<StateBasedRewardConfiguration> currentRewardConfigurations, Dictionary<string, Dictionary<string, EFloat>> rewardDerivates)
        {
            if (analysisConfiguration.StateSpaceType == StateSpaceType.Symbolic)
            {
                StateRewardCalculationFromSymbolicStateSpaceAlgorithmOfHighPrecision stateRewardCalculationAlgorithm = IntializeSymbolicStateRewardCalculationAlgorithm();
                stateRewardCalculationAlgorithm.InputVector = inputVector;

                foreach (StateBasedRewardConfiguration currentRewardConfiguration in currentRewardConfigurations)
                {
                    // Reassigned on every iteration, so a variable set chosen for one reward never
                    // carries over to the next.
                    stateRewardCalculationAlgorithm.SensitivityVariables = ((rewardDerivates != null && sensitivitiesForRewards.ContainsKey(currentRewardConfiguration.ConfigurationName)) ? sensitivitiesForRewards[currentRewardConfiguration.ConfigurationName] : null);
                    stateRewardCalculationAlgorithm.RewardConfiguration = currentRewardConfiguration;

                    try
                    {
                        ExecuteAlgorithm(stateRewardCalculationAlgorithm);

                        resultDictionary.Add(currentRewardConfiguration.ConfigurationName, stateRewardCalculationAlgorithm.Reward);

                        if (rewardDerivates != null)
                        {
                            foreach (var item in stateRewardCalculationAlgorithm.RewardDerivates)
                            {
                                rewardDerivates[currentRewardConfiguration.ConfigurationName][item.Key] = item.Value;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Error, "Error: {0}", new object[]
                        {
                            ex.StackTrace
                        });
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                    }
                }
                return;
            }
            // The explicit path follows the same per-reward pattern, using the explicit
            // calculator.
            ExplicitRewardCalculationAlgorithmOfHighPrecision explicitRewardCalculationAlgorithm = InitializeExplicitRewardCalculationAlgorithm();
            explicitRewardCalculationAlgorithm.InputVector = inputVector;
            foreach (StateBasedRewardConfiguration currentRewardConfiguration2 in currentRewardConfigurations)
            {
                explicitRewardCalculationAlgorithm.SensitivityVariables = ((rewardDerivates != null && sensitivitiesForRewards.ContainsKey(currentRewardConfiguration2.ConfigurationName)) ? sensitivitiesForRewards[currentRewardConfiguration2.ConfigurationName] : null);
                explicitRewardCalculationAlgorithm.RewardConfiguration = currentRewardConfiguration2;

                try
                {
                    ExecuteAlgorithm(explicitRewardCalculationAlgorithm);
                    resultDictionary.Add(currentRewardConfiguration2.ConfigurationName, explicitRewardCalculationAlgorithm.Reward);
                    if (rewardDerivates != null)
                    {
                        foreach (var item2 in explicitRewardCalculationAlgorithm.RewardDerivates)
                        {
                            rewardDerivates[currentRewardConfiguration2.ConfigurationName][item2.Key] = item2.Value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    progressReporter.ReportMessage(ReportMessageLevel.Error, "Error: {0}", new object[]
                    {
                        ex.StackTrace
                    });
                    progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                }
            }
        }

        /// <summary>
        /// Symbolic only; every caller checks the state-space type before calling. Otherwise it
        /// follows the same per-reward pattern as CalculateStateRewards, including the derivative
        /// copy and the logged skip on failure.
        /// </summary>
        private void CalculateEventRewards(IVector<EFloat> inputVector, Dictionary<string, EFloat> resultDictionary, List<EventBasedRewardConfiguration> currentRewardConfigurations, Dictionary<string, Dictionary<string, EFloat>> rewardDerivates)
        {
            EventRewardCalculationFromSymbolicStateSpaceAlgorithmOfHighPrecision eventRewardCalculationAlgorithm = IntializeSymbolicEventRewardCalculationAlgorithm();
            eventRewardCalculationAlgorithm.InputVector = inputVector;
            foreach (EventBasedRewardConfiguration currentRewardConfiguration in currentRewardConfigurations)
            {
                eventRewardCalculationAlgorithm.SensitivityVariables = ((rewardDerivates != null && sensitivitiesForRewards.ContainsKey(currentRewardConfiguration.ConfigurationName)) ? sensitivitiesForRewards[currentRewardConfiguration.ConfigurationName] : null);
                eventRewardCalculationAlgorithm.EventRewardConfiguration = currentRewardConfiguration;
                try
                {
                    ExecuteAlgorithm(eventRewardCalculationAlgorithm);
                    resultDictionary.Add(currentRewardConfiguration.ConfigurationName, eventRewardCalculationAlgorithm.Reward);
                    if (rewardDerivates != null)
                    {
                        foreach (var item in eventRewardCalculationAlgorithm.RewardDerivates)
                        {
                            rewardDerivates[currentRewardConfiguration.ConfigurationName][item.Key] = item.Value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    progressReporter.ReportMessage(ReportMessageLevel.Error, "Error: {0}", new object[]
                    {
                        ex.StackTrace
                    });
                    progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                }
            }
        }

        /// <summary>
        /// Reads this run's generatorMatrix and probabilityVector. It therefore has to be built
        /// after the probability vector is solved and before that vector is returned to the buffer
        /// provider.
        /// </summary>
        private InstantaneousSteadyStateRewardSensitivityAlgorithmOfHighPrecision InitializeInstantaneousSteadyStateRewardSensitivityAlgorithm(IBufferProvider sensitivityBufferProvider, IMatrix<EFloat> derivedGeneratorMatrix)
        {
            InstantaneousSteadyStateRewardSensitivityAlgorithmOfHighPrecision instantaneousSteadyStateRewardSensitivityAlgorithmOfHighPrecision = new InstantaneousSteadyStateRewardSensitivityAlgorithmOfHighPrecision
            {
                BufferProviderFactory = globalBufferProviderFactory,
                PrecisionContext = precisionContext,
                BufferProvider = sensitivityBufferProvider,
                DerivedGeneratorMatrix = derivedGeneratorMatrix,
                GeneratorMatrix = generatorMatrix,
                StateProbabilityVector = probabilityVector,
                LinearEquationSolver = InitializeOuterLinearEquationSolver(sensitivityBufferProvider, silent: true),
                ProgressReporter = progressReporter.GetNew("Sensitivity"),
                CancellationToken = token
            };
            return instantaneousSteadyStateRewardSensitivityAlgorithmOfHighPrecision;
        }

        /// <summary>
        /// An outer iterative solver needs at least one stopping criterion: a tolerance, an
        /// iteration limit, or both.
        /// </summary>
        private void CheckToleranceAndMaxIteration(string algorithm)
        {
            if (!analysisConfiguration.Tolerance.HasValue && !analysisConfiguration.MaxIterations.HasValue)
            {
                throw new InvalidOperationException("Neither tolerance nor maximum iteration number is provided for the " + algorithm + " algorithm");
            }
        }

        /// <summary>
        /// Same rule for inner solvers, using the inner settings.
        /// </summary>
        private void CheckInnerToleranceAndMaxIteration(string algorithm)
        {
            if (!analysisConfiguration.InnerTolerance.HasValue && !analysisConfiguration.InnerMaxIterations.HasValue)
            {
                throw new InvalidOperationException("Neither tolerance nor maximum iteration number is provided for the " + algorithm + " inner algorithm");
            }
        }

        /// <summary>
        /// Finishes a successful run in a fixed order: report peak memory, record the summaries,
        /// report completion, stop the stopwatch, emit the "End" point of interest, set the flags,
        /// and notify WorkflowFinished last. The observer therefore sees the final flag values.
        /// </summary>
        private void ReportCompletion()
        {
            progressReporter.ReportMessage(ReportMessageLevel.Info, "Peak memory: {0}", new object[]
            {
                Process.GetCurrentProcess().PeakWorkingSet64
            });
            TimeData.Summary = stopwatch.ElapsedMilliseconds;
            MemoryData.Summary = Process.GetCurrentProcess().PeakWorkingSet64;
            progressReporter.ReportMessage(ReportMessageLevel.Info, "");
            progressReporter.ReportCompletion(TimeData.Summary);
            stopwatch.Stop();
            NotifyObserver("End");
            IsRunning = false;
            IsSuccessful = true;
            CompletionTimeInMilliseconds = stopwatch.ElapsedMilliseconds;
            if (WorkflowObserver != null)
            {
                WorkflowObserver.WorkflowFinished();
            }
        }

        /// <summary>
        /// The converted net; finite-difference children receive the parent's instance.
        /// </summary>
        private IPetriNet petriNet;

        private volatile bool isRunning;

        private readonly PetriNetBase.PetriNet welsatroPetriNet;

        private readonly IAnalysisConfiguration analysisConfiguration;

        private readonly IProgressReporter progressReporter;

        private readonly IMemoryProfiler memoryProfiler;

        private readonly bool rethrowExceptions;

        private readonly Stopwatch stopwatch;

        private readonly ReadOnlyStopWatch readOnlyStopWatch;

        /// <summary>
        /// Set only through the object initializer of child workflows. It makes Run skip Init,
        /// conversion, exploration and cache building, and use the finite-difference rate provider.
        /// </summary>
        private bool finiteDifferenceWorkflow;

        /// <summary>
        /// Signed perturbation: -h for the negative child and +h for the positive one.
        /// </summary>
        private EFloat gridSize;

        /// <summary>
        /// Name of the variable a child perturbs; it must be a key of variableValues.
        /// </summary>
        private string variable;

        private Partitions<IPlace> partitions;

        /// <summary>
        /// Copied from Run's argument and passed to every algorithm the Initialize methods build.
        /// </summary>
        private CancellationToken token;

        private IncidenceMatrix incidenceMatrix;

        /// <summary>
        /// Main rate provider used for the generator and the reward calculators.
        /// </summary>
        private ITransitionRateProvider<EFloat> transitionRateProvider;

        /// <summary>
        /// Keyed by variable name; always empty in children.
        /// </summary>
        private Dictionary<string, ITransitionRateProvider<EFloat>> derivateRateProviders;

        private readonly HighPrecisionBufferProviderFactory globalBufferProviderFactory;

        private INamedElements placeInfo;

        private INamedElements transitionInfo;

        private readonly List<StateBasedRewardConfiguration> instantaneousStateBasedRewardConfigurations;

        private readonly List<StateBasedRewardConfiguration> accumulatedStateBasedRewardConfigurations;

        private readonly List<EventBasedRewardConfiguration> instantaneousEventBasedRewardConfigurations;

        private readonly List<EventBasedRewardConfiguration> accumulatedEventBasedRewardConfigurations;

        private readonly List<RewardBasedRewardConfiguration> rewardBasedRewardConfigurations;

        private readonly Dictionary<string, HashSet<string>> sensitivitiesForRewards;

        private readonly HashSet<string> sensitivityVariables;

        private readonly int precision;

        private readonly ERounding rounding;

        /// <summary>
        /// Variable name mapped to reward names, the inverse of sensitivitiesForRewards; always
        /// empty in children.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> rewardsForSensitivities;

        /// <summary>
        /// Read by every solver initializer, so it must be composed before any of them is called.
        /// </summary>
        private IMatrix<EFloat> generatorMatrix;

        private IVector<EFloat> probabilityVector;

        private IVector<EFloat> accumulatedProbabilityVector;

        private StateSpaceExplorationAlgorithm explicitStateSpaceAlgorithm;

        private SymbolicStateSpaceExplorationAlgorithm symbolicStateSpaceAlgorithm;

        private MDDGraph zetaMddGraph;

        private DDNode<MDDEdge> zetaMddRoot;

        /// <summary>
        /// For explicit runs, one entry per component or one for the whole model. For symbolic
        /// runs, one entry per group from index 1 upward.
        /// </summary>
        private ILocalMarking[] localMarkings;

        /// <summary>
        /// Set by the symbolic composer branch and read by the symbolic reward calculators.
        /// </summary>
        private ISymbolicStateSpace symbolicStateSpace;

        /// <summary>
        /// Set by explicit generator composing and read by explicit reward calculation.
        /// </summary>
        private IExplicitStateSpaceIterator explicitStateSpaceIterator;

        /// <summary>
        /// Built once per top-level symbolic run and shared with any children.
        /// </summary>
        private StateMddAndExpressionCache stateMddAndExpressionCache;

        private EventMddAndExpressionCache eventMddAndExpressionCache;

        private MacroStateSearchAlgorithm macroSearchAlgorithm;

        /// <summary>
        /// EDD builders for the sparse and the block Kronecker paths; only the one matching the
        /// generator type is set.
        /// </summary>
        private LexicographicIndexMapEddBuilder toEddSparse;

        private LexicographicIndexMapEddBuilder toEddBlock;

        private MddMacroStateFinder macroStateFinder;

        /// <summary>
        /// Current parameter values as EFloat; a child shifts one entry by gridSize.
        /// </summary>
        private Dictionary<string, EFloat> variableValues;

        /// <summary>
        /// Precision and rounding applied to every EFloat operation of this run.
        /// </summary>
        private EContext precisionContext;
    }
}
