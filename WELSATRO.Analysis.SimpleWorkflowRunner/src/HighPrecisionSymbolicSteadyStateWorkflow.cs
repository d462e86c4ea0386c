/*
 * Computes steady-state rewards of a Petri net as high-precision symbolic expressions, in which
 * the names given as free parameters stay symbolic variables. The constructor sets the precision
 * context and keeps only the reward configurations whose names were requested. Run times the work,
 * dispatches on the state space type and records success, cancellation or failure. The symbolic
 * path converts the net and explores its state space into an MDD, then turns it into an indexed
 * state space. From that it builds a symbolic generator and solves for the normalised steady-state
 * vector. It then evaluates state rewards, then event rewards, then complex rewards that read the
 * earlier ones by name, all collected in RewardExpressions and AnalysisResults.
 */
#region using

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MDDAnalysisComponent.Truc.Group;
using WELSATRO.Analysis.Common;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.PetriNet.SymbolicComputation;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.Pnml;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.Observer;
using WELSATRO.Analysis.PetriNet;
using WELSATRO.Analysis.PetriNet.HighPrecision;
using PetriNetBase;
using PetriNetBase.Reward;
using PeterO.Numbers;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;
using ZetaModelChecker.TemporalLogics.Arithmetic;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

#endregion

namespace WELSATRO.Analysis.SimpleWorkflowRunner
{
    public partial class HighPrecisionSymbolicSteadyStateWorkflow : IWorkflow
    {
        /// <summary>
        /// Source net as passed in; the symbolic path explores and evaluates CTL on this object,
        /// while rates and reward formulas use the converted net built from it.
        /// </summary>
        private readonly PetriNetBase.PetriNet welsatroPetriNet;
        private readonly StateSpaceType stateSpaceType;
        private readonly IProgressReporter progressReporter;
        private readonly SymbolicEvaluationPolicy policy;

        /// <summary>
        /// Names of parameters whose values are removed before the transition rate provider is
        /// built, so they remain variables in every generator entry and reward.
        /// </summary>
        private readonly HashSet<string> freeParameters;

        /// <summary>
        /// Not reset between runs, so a second Run on the same instance resumes the elapsed time
        /// instead of starting from zero.
        /// </summary>
        private readonly Stopwatch stopwatch;

        /// <summary>
        /// Filled once in the constructor with the state reward configurations whose names were
        /// requested, in the net's collection order, which is also the order they are evaluated in.
        /// </summary>
        private readonly List<StateBasedRewardConfiguration>
            stateBasedRewardConfigurations;

        /// <summary>
        /// Event reward configurations chosen the same way; they are evaluated after all state
        /// rewards.
        /// </summary>
        private readonly List<EventBasedRewardConfiguration>
            eventBasedRewardConfigurations;

        /// <summary>
        /// Complex reward configurations; they are evaluated last because they read the state and
        /// event reward expressions by name.
        /// </summary>
        private readonly List<RewardBasedRewardConfiguration>
            rewardBasedRewardConfigurations;

        /// <summary>
        /// Volatile so another thread polling IsRunning sees the value written by the thread
        /// executing Run.
        /// </summary>
        private volatile bool isRunning;

        public HighPrecisionSymbolicSteadyStateWorkflow(
            PetriNetBase.PetriNet welsatroPetriNet,
            StateSpaceType stateSpaceType,
            IEnumerable<string> rewardsToCalculate,
            IProgressReporter progressReporter,
            SymbolicEvaluationPolicy policy,
            IEnumerable<string> freeParameters,
            int precision,
            ERounding rounding)
        {
            this.welsatroPetriNet = welsatroPetriNet;
            this.stateSpaceType = stateSpaceType;
            this.progressReporter = progressReporter;
            this.policy = policy;
            this.freeParameters = new HashSet<string>(freeParameters);
            this.stopwatch = new Stopwatch();

            // Every later reduction, conversion and evaluation in this workflow reads
            // Precision.Context, so this must be set before any of them run.
            Precision.Context = EContext.ForPrecisionAndRounding(precision, rounding);

            this.AnalysisResults =
                new List<IAnalysisResult>();

            this.RewardExpressions =
                new Dictionary<string, Expression>();

            // A set, so duplicate names collapse; a name matching no configuration in the net is
            // simply ignored and produces no result.
            var rewards = new HashSet<string>(rewardsToCalculate);

            // Each selected configuration is mapped through PetriNetHelper.Map before use; ToList
            // materialises the selection now, so later changes to the requested names have no
            // effect.
            this.stateBasedRewardConfigurations =
                welsatroPetriNet.StateRewardConfigurationCollection
                    .Where(sr => rewards.Contains(sr.ConfigurationName))
                    .Select(sr => PetriNetHelper.Map(sr)).ToList();

            this.eventBasedRewardConfigurations =
                welsatroPetriNet.EventRewardConfigurationCollection
                    .Where(er => rewards.Contains(er.ConfigurationName))
                    .Select(er => PetriNetHelper.Map(er)).ToList();

            this.rewardBasedRewardConfigurations =
                welsatroPetriNet.ComplexRewardConfigurationCollection
                    .Where(cr => rewards.Contains(cr.ConfigurationName))
                    .Select(cr => PetriNetHelper.Map(cr)).ToList();
        }

        /// <summary>
        /// True only between the start and end of Run, on both the success and the failure path.
        /// </summary>
        public bool IsRunning
        {
            get { return isRunning; }
            private set { isRunning = value; }
        }

        /// <summary>
        /// Stays false until a Run completes without an exception.
        /// </summary>
        public bool IsSuccessful { get; private set; }

        /// <summary>
        /// "CANCELLED" after cancellation, the exception message after any other failure, otherwise
        /// unset.
        /// </summary>
        public string ErrorMessage { get; private set; }

        public long CompletionTimeInMilliseconds { get; private set; }

        public IWorkflowObserver WorkflowObserver { get; set; }

        /// <summary>
        /// Receives one entry per computed reward, in the order state, event, complex.
        /// </summary>
        public List<IAnalysisResult> AnalysisResults { get; }

        /// <summary>
        /// Keyed by configuration name; Dictionary.Add throws if two configurations of any kind
        /// share a name, and Run then reports that as a failure.
        /// </summary>
        public Dictionary<string, Expression> RewardExpressions { get; }

        /// <summary>
        /// The variable values come from the current sensitivity configuration, or from the
        /// parameter defaults when there is none. EFloat.FromDouble keeps the exact binary value of
        /// each double, so 0.1 enters as the nearest binary fraction rather than decimal one tenth.
        /// </summary>
        private void CalculateFromSymbolicStateSpace(CancellationToken token)
        {
            // Blow up the possibly parameterized Petri net to an unparameterized Petri net.
            var variableValues =
                (this.welsatroPetriNet.CurrentSensitivityConfiguration == null
                    ? this.welsatroPetriNet.SensitivityNetParameterCollection.GetDefaultValues()
                    : this.welsatroPetriNet.CurrentSensitivityConfiguration.GetValues())
                    .ToDictionary(
                        kv => kv.Key,
                        kv => EFloat.FromDouble(kv.Value));

            // Find out the elements that we must use to build the Mdd.
            string[][] partitions =
                PetriNetHelper.AssembleKPartition(this.welsatroPetriNet, 1);

            // Produces the converted net from the source net, the variable values and the
            // partitions; its places and transitions define the index mappings and rates used
            // below.
            var netConverter = 
                new HighPrecisionPetriToolNetConverterAlgorithm
                {
                    PrecisionContext = Precision.Context,
                    ProgressReporter = this.progressReporter.GetNew("Net Converter"),
                    CancellationToken = token,
                    InputNet = this.welsatroPetriNet,
                    VariableValues = variableValues,
                    InputPartitions = partitions
                };

            netConverter.Execute();

            // Used for the place and transition index mappings, the rate provider and the reward
            // algorithms, but not for the state space exploration below.
            var petriNet = netConverter.OutputNet;

            // Indexes places by their position in the converted net's Places sequence; the
            // transition mapping below does the same for transitions.
            var placeInfo = new NamedElementsDictionary(
                petriNet
                    .Places
                    .Select(p => p.Id)
                    .ToArray());

            var transitionInfo = new NamedElementsDictionary(
                petriNet
                    .Transitions
                    .Select(t => t.Id)
                    .ToArray());

            // The transition rate provider constructs complement functions
            // (given a mapping from variables to values) for any active
            // transition.
            var transitionRateProvider = 
                new SymbolicTransitionRateProvider(
                    petriNet,
                    Precision.Context,
                    variableValues
                        .Where(kv => !this.freeParameters.Contains(kv.Key))
                        .ToDictionary(
                            kv => kv.Key,
                            kv => kv.Value));

            // Explores the source net with the same partitions, producing the MDD, the KmGroups
            // and the local state transitions that later steps share.
            var symbolicStateSpaceAlgorithm =
                new SymbolicStateSpaceExplorationAlgorithm
                {
                    PetriNet = this.welsatroPetriNet,
                    Partitions = partitions,
                    ProgressReporter = progressReporter.GetNew("Symbolic State Space"),
                    CancellationToken = token
                };

            symbolicStateSpaceAlgorithm.Execute();

            // Range(1, GroupCount - 1) yields indexes 1 through GroupCount - 1, skipping index 0;
            // with GroupCount 4 this takes groups 1, 2 and 3, and with GroupCount 1 the array is
            // empty.
            var localMarkings = Enumerable
                .Range(1, symbolicStateSpaceAlgorithm.KmGroups.GroupCount - 1)
                .Select(ind => symbolicStateSpaceAlgorithm.KmGroups.GetGroup(ind))
                .Select(km => (ILocalMarking)new KmGroupLocalMarking(km, placeInfo))
                .ToArray();

            // Convert Petri tool Mdd to saturation .NET Mdd
            var mddConverter =
                new MddConverterAlgorithm
                {
                    PetriToolMdd = symbolicStateSpaceAlgorithm.Mdd,
                    ProgressReporter = this.progressReporter.GetNew("MDD Converter"),
                    CancellationToken = token
                };

            // Converts the explored MDD into the form the EDD builder reads; ConvertedMdd and
            // ConvertedRoot are read only after this call.
            mddConverter.Execute();

            var targetMdd = mddConverter.ConvertedMdd;

            var targetMddRoot = mddConverter.ConvertedRoot;

            // Builds the indexed state space from the converted MDD and root. The same StateSpace
            // goes to the generator composer and to both reward algorithms, so vector entries and
            // states match through it.
            var eddBuilder =
                new LexicographicIndexMapEddBuilder
                {
                    MddToConvert = targetMdd,
                    RootToConvert = targetMddRoot,
                    ProgressReporter = this.progressReporter.GetNew("EDD Converter"),
                    CancellationToken = token
                };

            eddBuilder.Execute();

            var symbolicStateSpace = eddBuilder.StateSpace;

            // Composes the generator matrix from the state space, the local state transitions and
            // the symbolic rates, so entries can contain the free parameters.
            var ssGeneratorAlgorithm =
                new EddSymbolicGeneratorMatrixComposerAlgorithm
                {
                    Constants = ConstantProvider.Double,
                    TransitionRateProvider = transitionRateProvider,
                    StateSpace = symbolicStateSpace,
                    LocalStateTransitions =
                        symbolicStateSpaceAlgorithm.LocalStateTransitions,
                    ProgressReporter =
                        this.progressReporter.GetNew("Symbolic Sparse Generator"),
                    CancellationToken = token
                };

            ssGeneratorAlgorithm.Execute();

            var symbolicGenerator =
                ssGeneratorAlgorithm.GeneratorMatrix;

            // Folds constant subexpressions at the current precision; it is shared by the solver,
            // the reward algorithms and every reduction controlled by the policy.
            Func<Expression, Expression> reduceExpression =
                (Expression expr) =>
                    EvaluateHighPrecisionConstantExpressionsVisitor
                        .ReduceHighPrecisionExpression(
                            expr, Precision.Context);

            // Mutates symbolicGenerator in place when the policy asks for reductions, and returns
            // the normalised steady-state vector that both reward algorithms read.
            var inputVector = SolveSteadyState(symbolicGenerator, reduceExpression, token);

            // Not executed here; it is handed to both reward algorithms. It gets its own
            // MddConverterAlgorithm with a silent progress reporter, separate from the converter
            // executed above.
            var ctlEvaluator =
                new EvaluateCtlExpressionAlgorithm
                {
                    PetriToolKmGroups =
                        symbolicStateSpaceAlgorithm.KmGroups,
                    TargetMddGraph = targetMdd,
                    PetriToolStateSpaceMdd =
                        symbolicStateSpaceAlgorithm.Mdd,
                    PetriNet = this.welsatroPetriNet,
                    MddConverterAlgorithm =
                        new MddConverterAlgorithm
                        {
                            PetriToolMdd =
                                symbolicStateSpaceAlgorithm.Mdd,
                            ProgressReporter =
                                new NullProgressReporter("MDD Converter"),
                            CancellationToken = token
                        },
                    ProgressReporter =
                        this.progressReporter.GetNew("Evaluate CTL"),
                    CancellationToken = token
                };

            // One instance serves all state rewards; only RewardConfiguration changes per
            // iteration, so every other input is shared by all of them.
            var get =
                new SymbolicStateRewardCalculationFromSymbolicStateSpaceAlgorithm
                {
                    Constants = ConstantProvider.HighPrecision,
                    Policy = policy,
                    Reduce = reduceExpression,
                    Evaluate = (Expression expr, IReadOnlyDictionary<string, int> ints) =>
                        EvaluateHighPrecisionConstantExpressionsVisitor.ReduceHighPrecisionExpression(
                            null,
                            ints.ToDictionary(kv => kv.Key, kv => EFloat.FromInt32(kv.Value)),
                            expr,
                            Precision.Context),
                    Parse = HighPrecisionArithmeticParser.HighPrecisionParse,
                    TransitionRateProvider = transitionRateProvider,
                    TransitionIdAndIndexMapping = transitionInfo,
                    PlaceIdAndIndexMapping = placeInfo,
                    PetriNet = petriNet,
                    LocalMarkings = localMarkings,
                    SymbolicStateSpace = symbolicStateSpace,
                    InputVector = inputVector,
                    CtlEvaluatorAlgorithm = ctlEvaluator,
                    LocalStateTransitions = symbolicStateSpaceAlgorithm.LocalStateTransitions,
                    ProgressReporter = progressReporter.GetNew("Symbolic State Reward"),
                    CancellationToken = token
                };

            foreach (var stateRewardConfiguration in this.stateBasedRewardConfigurations)
            {
                get.RewardConfiguration = stateRewardConfiguration;

                get.Execute();

                var result = get.Reward;

                // Each stage applies when the policy is at or above the level it names, so a
                // policy at or above FinalReduction reduces every stored reward once more.
                if (policy >= SymbolicEvaluationPolicy.FinalReduction)
                {
                    result = reduceExpression(result);
                }

                this.RewardExpressions.Add(stateRewardConfiguration.ConfigurationName, result);

                this.AnalysisResults.Add(
                    new AnalysisResultOfReward<Expression>(
                        stateRewardConfiguration.ConfigurationName,
                        stateRewardConfiguration.ConfigurationName,
                        result,
                        result.ToString()));
            }

            // Event rewards reuse the same vector, state space, local markings and CTL evaluator
            // as the state rewards, with one instance reused across configurations.
            var ger =
                new SymbolicEventRewardCalculationFromSymbolicStateSpaceAlgorithm
                {
                    Reduce = reduceExpression,
                    Policy = policy,
                    Evaluate = (Expression expr, IReadOnlyDictionary<string, int> ints) =>
                        EvaluateHighPrecisionConstantExpressionsVisitor.ReduceHighPrecisionExpression(
                            null,
                            ints.ToDictionary(kv => kv.Key, kv => EFloat.FromInt32(kv.Value)),
                            expr,
                            Precision.Context),
                    Parse = HighPrecisionArithmeticParser.HighPrecisionParse,
                    TransitionIdAndIndexMapping = transitionInfo,
                    SymbolicStateSpace = symbolicStateSpace,
                    PetriNet = petriNet,
                    LocalMarkings = localMarkings,
                    InputVector = inputVector,
                    LocalStateTransitions = symbolicStateSpaceAlgorithm.LocalStateTransitions,
                    CtlEvaluatorAlgorithm = ctlEvaluator,
                    ProgressReporter = progressReporter.GetNew("Symbolic Event Reward"),
                    CancellationToken = token
                };

            foreach (var eventRewardConfiguraion in this.eventBasedRewardConfigurations)
            {
                ger.EventRewardConfiguration = eventRewardConfiguraion;

                ger.Execute();

                var result = ger.Reward;

                if (policy >= SymbolicEvaluationPolicy.FinalReduction)
                {
                    result = reduceExpression(result);
                }

                this.RewardExpressions.Add(eventRewardConfiguraion.ConfigurationName, result);

                this.AnalysisResults.Add(
                    new AnalysisResultOfReward<Expression>(
                        eventRewardConfiguraion.ConfigurationName,
                        eventRewardConfiguraion.ConfigurationName,
                        result,
                        result.ToString()));
            }

            // Runs after both loops because it copies RewardExpressions, which must already hold
            // the state and event results.
            CalculateComplexRewards(reduceExpression, token);
        }

        /// <summary>
        /// Solves the symbolic generator for the steady-state distribution, reducing as the policy
        /// asks, and normalises it.
        /// </summary>
        private IVector<Expression> SolveSteadyState(IMatrix<Expression> symbolicGenerator, Func<Expression, Expression> reduceExpression, CancellationToken token)
        {
            // Reducing the diagonal first simplifies the entries that every row of the LU
            // elimination touches.
            if (policy >= SymbolicEvaluationPolicy.PreliminaryReduction)
            {
                for (long i = 0; i < symbolicGenerator.Rows; ++i)
                {
                    symbolicGenerator[i, i] = reduceExpression(symbolicGenerator[i, i]);
                }
            }

            // The two inner loops cover j < i and j > i, so the diagonal is left as the previous
            // step made it.
            if (policy >= SymbolicEvaluationPolicy.AllowTotalExplosion)
            {
                for (long i = 0; i < symbolicGenerator.Rows; ++i)
                {
                    for (long j = 0; j < i; ++j)
                    {
                        symbolicGenerator[i, j] = reduceExpression(symbolicGenerator[i, j]);
                    }

                    for (long j = i+1; j < symbolicGenerator.Columns; ++j)
                    {
                        symbolicGenerator[i, j] = reduceExpression(symbolicGenerator[i, j]);
                    }
                }
            }

            // LU decomposition and solve both reduce intermediate expressions with
            // reduceExpression; the initial guess is a zero vector with one entry per generator
            // column.
            var solver = 
                new SymbolicLuLinearEquationSolver
                {
                    LuDecompositionAlgorithm = new SymbolicLuDecompositionAlgorithm
                    {
                        Constants = ConstantProvider.HighPrecision,
                        Reduce = reduceExpression,
                        CancellationToken = token,
                        ProgressReporter = progressReporter.GetNew("LU Decomposition")
                    },
                    Constants = ConstantProvider.HighPrecision,
                    Reduce = reduceExpression,
                    Matrix = symbolicGenerator,
                    InitialGuess = Vectors.NewArray(symbolicGenerator.Columns, (Expression)ConstantValue.Create(0)),
                    CancellationToken = token,
                    ProgressReporter = progressReporter.GetNew("LU Solver")
                };

            solver.Execute();

            var inputVector = solver.ResultVector;

            // Reduces the raw solution before it is summed, so the normalising total is built from
            // reduced terms.
            if (policy >= SymbolicEvaluationPolicy.AllowTotalExplosion)
            {
                for (long i = 0; i < inputVector.Length; ++i)
                {
                    inputVector[i] = reduceExpression(inputVector[i]);
                }
            }

            // Starts from entry 0, so the vector needs at least one entry; the loop then adds the
            // rest into one expression.
            Expression total = inputVector[0];

            for (int i = 1; i < inputVector.Length; ++i)
            {
                total += inputVector[i];
            }

            // Dividing by the total makes the entries sum to one. If the solver returned x and 2x,
            // they become x/(x+2x) and 2x/(x+2x) and stay that way unless the final reduction
            // below folds them.
            for (int i = 0; i < inputVector.Length; ++i)
            {
                inputVector[i] = inputVector[i] / total;
            }

            if (policy >= SymbolicEvaluationPolicy.FinalReduction)
            {
                for (long i = 0; i < inputVector.Length; ++i)
                {
                    inputVector[i] = reduceExpression(inputVector[i]);
                }
            }

            return inputVector;
        }

        /// <summary>
        /// Computes the complex rewards from the state and event reward expressions, then reports
        /// the summary.
        /// </summary>
        private void CalculateComplexRewards(Func<Expression, Expression> reduceExpression, CancellationToken token)
        {
            // The reward map is copied here, so a complex reward sees only the state and event
            // rewards, not complex rewards added by earlier iterations of the loop below. Evaluate
            // passes no variable values, unlike the state and event algorithms.
            var gcr =
                new SymbolicComplexRewardCalculationAlgorithm
                {
                    Constants = ConstantProvider.HighPrecision,
                    Evaluate = expr =>
                        EvaluateHighPrecisionConstantExpressionsVisitor.ReduceHighPrecisionExpression(
                            expression: expr,
                            context: Precision.Context),
                    Parse = HighPrecisionArithmeticParser.HighPrecisionParse,
                    RewardExpressions = new Dictionary<string, Expression>(this.RewardExpressions),
                    ProgressReporter = progressReporter.GetNew("Complex Reward"),
                    CancellationToken = token
                };

            // Results go into the live RewardExpressions, not the copy held by the algorithm.
            foreach (var rewardConfiguration in this.rewardBasedRewardConfigurations)
            {
                gcr.RewardConfiguration = rewardConfiguration;

                gcr.Execute();

                var result = gcr.Reward;

                if (policy >= SymbolicEvaluationPolicy.FinalReduction)
                {
                    result = reduceExpression(result);
                }

                this.RewardExpressions.Add(rewardConfiguration.ConfigurationName, result);

                this.AnalysisResults.Add(
                    new AnalysisResultOfReward<Expression>(
                        rewardConfiguration.ConfigurationName,
                        rewardConfiguration.ConfigurationName,
                        result,
                        result.ToString()));
            }

            // Runs after the complex rewards, so the summary lists every reward of all three
            // kinds.
            this.progressReporter.ReportMessage(ReportMessageLevel.Metrics, "Summary");

            foreach (var kv in this.RewardExpressions)
            {
                this.progressReporter.ReportMessage(ReportMessageLevel.Metrics, "{0}: {1}", kv.Key, kv.Value);
            }
        }

        /// <exception cref="OperationCanceledException"></exception>
        public void Run(CancellationToken token)
        {
            // Set before any work starts, so an observer sees the workflow as running for the
            // whole timed span.
            IsRunning = true;
            stopwatch.Start();

            try
            {
                // Any value besides Explicit and Symbolic throws ArgumentException, which the
                // general catch below turns into a reported failure.
                switch (stateSpaceType)
                {
                    case StateSpaceType.Explicit:
                        this.CalculateFromExplicitStateSpace(token);
                        break;
                    case StateSpaceType.Symbolic:
                        this.CalculateFromSymbolicStateSpace(token);
                        break;
                    default:
                        throw new ArgumentException(String.Format("Unknown state space exploration type: {0}", stateSpaceType.ToString()));
                }
                
                // Set only after the chosen calculation returns; any exception skips it and leaves
                // it false.
                IsSuccessful = true;

                stopwatch.Stop();

                // The completion report and CompletionTimeInMilliseconds use the same value
                // because the stopwatch is already stopped.
                progressReporter.ReportCompletion(stopwatch.ElapsedMilliseconds);

                CompletionTimeInMilliseconds = stopwatch.ElapsedMilliseconds;
            }
            catch (OperationCanceledException)
            {
                // This handler must come before the general one, since OperationCanceledException
                // derives from Exception; cancellation is reported separately from failure.
                stopwatch.Stop();

                progressReporter.ReportCancellation(stopwatch.ElapsedMilliseconds);

                IsSuccessful = false;

                ErrorMessage = "CANCELLED";

                CompletionTimeInMilliseconds = stopwatch.ElapsedMilliseconds;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();

                // The exception message goes out at Debug level before the failure report; it is
                // also kept in ErrorMessage.
                progressReporter.ReportMessage(ReportMessageLevel.Debug, ex.Message);

                progressReporter.ReportFailure(stopwatch.ElapsedMilliseconds);
                
                IsSuccessful = false;

                ErrorMessage = ex.Message;

                CompletionTimeInMilliseconds = stopwatch.ElapsedMilliseconds;
            }
            
            // Reached after both the success path and either handler.
            IsRunning = false;
        }
    }
}
