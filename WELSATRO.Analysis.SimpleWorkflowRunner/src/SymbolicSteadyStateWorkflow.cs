/*
 * Computes steady-state reward measures of a stochastic Petri net as symbolic expressions and
 * exposes them through AnalysisResults and RewardExpressions. Run chooses a path by the
 * state-space type. The symbolic path converts the net, explores its state space as a decision
 * diagram, turns that into an indexed state space, builds a generator matrix of expressions,
 * solves it for the normalised steady-state vector and evaluates the selected state, event and
 * complex rewards against that vector. Every stage shares the caller's cancellation token and gets
 * its own child progress reporter. Run catches errors from the calculation and records success,
 * cancellation or failure together with the elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using WELSATRO.Analysis.Common;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.Pnml;
using WELSATRO.Analysis.PetriNet.SymbolicComputation;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.Observer;
using PetriNetBase;
using PetriNetBase.Reward;
using StateBasedRewardConfiguration = WELSATRO.Analysis.PetriNet.Rewards.StateBasedRewardConfiguration;
using EventBasedRewardConfiguration = WELSATRO.Analysis.PetriNet.Rewards.EventBasedRewardConfiguration;
using RewardBasedRewardConfiguration = WELSATRO.Analysis.PetriNet.Rewards.RewardBasedRewardConfiguration;
using ZetaModelChecker.TemporalLogics.Arithmetic;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using MDDAnalysisComponent.Truc.Group;

namespace WELSATRO.Analysis.SimpleWorkflowRunner
{
    public partial class SymbolicSteadyStateWorkflow : IWorkflow
    {
        /// <summary>
        /// The net as given; symbolic exploration and CTL evaluation use it, while the reward
        /// algorithms get the converted net built from it.
        /// </summary>
        private readonly PetriNetBase.PetriNet welsatroPetriNet;
        private readonly StateSpaceType stateSpaceType;
        private readonly IProgressReporter progressReporter;
        private readonly SymbolicEvaluationPolicy policy;
        /// <summary>
        /// Names of parameters kept out of the numeric value map given to the transition rate
        /// provider; duplicates in the constructor argument collapse here.
        /// </summary>
        private readonly HashSet<string> freeParameters;

        /// <summary>
        /// Start does not reset a Stopwatch, so a further Run on the same instance would add to the
        /// earlier elapsed time.
        /// </summary>
        private readonly Stopwatch stopwatch;
        /// <summary>
        /// Each of the three lists holds only configurations whose names were requested, already
        /// mapped by Map(); they are fixed at construction and only read during Run.
        /// </summary>
        private readonly List<StateBasedRewardConfiguration> stateBasedRewardConfigurations;
        private readonly List<EventBasedRewardConfiguration> eventBasedRewardConfigurations;
        private readonly List<RewardBasedRewardConfiguration> rewardBasedRewardConfigurations;
        /// <summary>
        /// volatile, so a thread polling IsRunning while Run works on another thread sees the
        /// latest value written.
        /// </summary>
        private volatile bool isRunning;

        public SymbolicSteadyStateWorkflow(PetriNetBase.PetriNet welsatroPetriNet, StateSpaceType stateSpaceType, IEnumerable<string> rewardsToCalculate, IProgressReporter progressReporter, SymbolicEvaluationPolicy policy, IEnumerable<string> freeParameters)
        {
            this.welsatroPetriNet           = welsatroPetriNet;
            this.stateSpaceType        = stateSpaceType;
            this.progressReporter      = progressReporter;
            this.policy                = policy;
            this.freeParameters        = new HashSet<string>(freeParameters);
            this.stopwatch             = new Stopwatch();
            this.AnalysisResults       = new List<IAnalysisResult>();
            this.RewardExpressions      = new Dictionary<string, Expression>();

            Precision.Context = null;

            // Requested names become a set, and each configuration collection is filtered by exact
            // name; a requested name that matches no configuration is ignored without error.
            var rewards = new HashSet<string>(rewardsToCalculate);

            stateBasedRewardConfigurations = welsatroPetriNet.StateRewardConfigurationCollection
                                                        .Where(sr => rewards.Contains(sr.ConfigurationName))
                                                        .Select(sr => sr.Map())
                                                        .ToList();

            eventBasedRewardConfigurations = welsatroPetriNet.EventRewardConfigurationCollection
                                                        .Where(er => rewards.Contains(er.ConfigurationName))
                                                        .Select(er => er.Map())
                                                        .ToList();

            rewardBasedRewardConfigurations = welsatroPetriNet.ComplexRewardConfigurationCollection
                                                         .Where(cr => rewards.Contains(cr.ConfigurationName))
                                                         .Select(cr => cr.Map())
                                                         .ToList();
        }

        /// <summary>
        /// Written only by Run: true from its start until it returns after success or a caught
        /// exception.
        /// </summary>
        public bool IsRunning
        {
            get { return isRunning; }
            private set
            {
                isRunning = value;
            }
        }

        /// <summary>
        /// False until a Run completes without an exception; a cancelled or failed run leaves it
        /// false and fills ErrorMessage.
        /// </summary>
        public bool IsSuccessful { get; private set; }

        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Set on every outcome of Run (success, cancellation or failure) from the same stopwatch.
        /// </summary>
        public long CompletionTimeInMilliseconds { get; private set; }

        public IWorkflowObserver WorkflowObserver { get; set; }

        /// <summary>
        /// Gets one AnalysisResultOfReward per evaluated reward, state rewards first, then event,
        /// then complex; it is never cleared.
        /// </summary>
        public List<IAnalysisResult> AnalysisResults { get; }

        /// <summary>
        /// Keyed by configuration name; Dictionary.Add throws on a repeated key, so two selected
        /// rewards of any kind with the same name end the run through Run's general catch.
        /// </summary>
        public Dictionary<string, Expression> RewardExpressions { get; }

        /// <summary>
        /// Each stage is configured through properties, executed, and its outputs read back, so the
        /// order of the blocks follows their data dependencies.
        /// </summary>
        private void CalculateFromSymbolicStateSpace(CancellationToken token)
        {
            // Ease of use for later
            var constants = ConstantProvider.Double;

            // Get constant values
            var values = welsatroPetriNet.CurrentSensitivityConfiguration == null ? welsatroPetriNet.SensitivityNetParameterCollection.GetDefaultValues()
                                                                             : welsatroPetriNet.CurrentSensitivityConfiguration.GetValues();

            // Split the places up into the core, entrance & exit nodes
            var splitPartitions = welsatroPetriNet.AssembleKPartition(1);
            
            // Convert
            var converter = new PetriToolNetConverterAlgorithm();
            
            // Each stage gets its own child reporter, so progress is reported under the stage's
            // name.
            converter.ProgressReporter = progressReporter.GetNew("Net Converter");
            converter.CancellationToken = token;
            converter.InputNet = welsatroPetriNet;
            converter.VariableValues = values;
            converter.InputPartitions = splitPartitions;
            converter.Execute();

            // Places and transitions are indexed from this converted net, not from the original.
            var convertedToWelsatroPetriNet = converter.OutputNet;

            // Pre-compute place and transition maps
            var placeInfo = new NamedElementsDictionary(convertedToWelsatroPetriNet.Places.Select(p => p.Id).ToArray());
            // Both dictionaries are built from the order of Places and Transitions in the
            // converted net, which fixes the index each reward algorithm sees for an id.
            var transitionInfo = new NamedElementsDictionary(convertedToWelsatroPetriNet.Transitions.Select(t => t.Id).ToArray());

            // Values of free parameters are filtered out before the rate provider sees them; with
            // no free parameters every value is passed on.
            var transitionRateProvider = new SymbolicTransitionRateProvider(convertedToWelsatroPetriNet, values.Where(kv => !freeParameters.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value));

            // Symbolic state space exploration
            var symbolicStateSpaceAlgorithm            = new SymbolicStateSpaceExplorationAlgorithm();
            // Exploration runs on the original net with the same partitions given to the
            // converter.
            symbolicStateSpaceAlgorithm.PetriNet       = welsatroPetriNet;
            symbolicStateSpaceAlgorithm.Partitions     = splitPartitions;
            symbolicStateSpaceAlgorithm.ProgressReporter = progressReporter.GetNew("Symbolic State Space");
            symbolicStateSpaceAlgorithm.CancellationToken = token;
            symbolicStateSpaceAlgorithm.Execute();
            // Groups are read from index 1 to GroupCount - 1, so group 0 is left out: with
            // GroupCount 4 the markings come from groups 1, 2 and 3; GroupCount 1 gives an empty
            // array, and GroupCount 0 makes Enumerable.Range throw on the negative count.
            var localMarkings = Enumerable.Range(1, symbolicStateSpaceAlgorithm.KmGroups.GroupCount - 1)
                                                               .Select(ind => symbolicStateSpaceAlgorithm.KmGroups.GetGroup(ind))
                                                               .Select(km => (ILocalMarking)new KmGroupLocalMarking(km, placeInfo))
                                                               .ToArray();

            // MDD to standard EDD conversion
            var mddConverter        = new MddConverterAlgorithm();
            mddConverter.PetriToolMdd = symbolicStateSpaceAlgorithm.Mdd;
            mddConverter.ProgressReporter = progressReporter.GetNew("MDD Converter");
            mddConverter.CancellationToken = token;
            mddConverter.Execute();

            var mdd  = mddConverter.ConvertedMdd;
            // The converted diagram is also handed to the CTL evaluator below as its target graph.
            var root = mddConverter.ConvertedRoot;

            // EDD generation from converted MDD
            var eddBuilder               = new LexicographicIndexMapEddBuilder();
            eddBuilder.MddToConvert      = mdd;
            eddBuilder.RootToConvert     = root;
            eddBuilder.ProgressReporter = progressReporter.GetNew("EDD Converter");
            eddBuilder.CancellationToken = token;
            eddBuilder.Execute();

            // This indexed state space is given to the generator composer and to both reward
            // algorithms, along with pi solved from that generator.
            var stSpace = eddBuilder.StateSpace;

            // EDD (symbolic) generator matrix generation
            var symbolicMatrixGenerator                         = new EddSymbolicGeneratorMatrixComposerAlgorithm();
            symbolicMatrixGenerator.Constants                   = constants;
            symbolicMatrixGenerator.TransitionRateProvider      = transitionRateProvider;
            symbolicMatrixGenerator.StateSpace                  = stSpace;
            // The same local state transitions from the exploration go to the generator composer
            // and to both reward algorithms.
            symbolicMatrixGenerator.LocalStateTransitions       = symbolicStateSpaceAlgorithm.LocalStateTransitions;
            symbolicMatrixGenerator.ProgressReporter = progressReporter.GetNew("Symbolic Sparse Generator");
            symbolicMatrixGenerator.CancellationToken = token;
            symbolicMatrixGenerator.Execute();

            // Entries are Expression values; SolveSteadyState may rewrite them in place.
            var generator = symbolicMatrixGenerator.GeneratorMatrix;

            // EDD (symbolic) steady-state evaluation
            Func<Expression, Expression> simple = EvaluateConstantExpressionsVisitor.ReduceExpression;

            // pi is solved once and shared by the state and event reward loops.
            var pi = SolveSteadyState(generator, constants, simple, token);

            // Only configured here, not executed; the same instance is passed to both reward
            // algorithms.
            var ctlEvaluatorAlgorithm                  = new EvaluateCtlExpressionAlgorithm();
            ctlEvaluatorAlgorithm.PetriToolKmGroups    = symbolicStateSpaceAlgorithm.KmGroups;
            ctlEvaluatorAlgorithm.TargetMddGraph       = mdd;
            ctlEvaluatorAlgorithm.PetriToolStateSpaceMdd = symbolicStateSpaceAlgorithm.Mdd;
            ctlEvaluatorAlgorithm.PetriNet             = welsatroPetriNet;
            // A second converter over the exploration diagram with a null reporter, so it shows no
            // progress stage of its own; it is handed over without being executed here.
            ctlEvaluatorAlgorithm.MddConverterAlgorithm  = new MddConverterAlgorithm
            {
                PetriToolMdd      = symbolicStateSpaceAlgorithm.Mdd,
                ProgressReporter = new NullProgressReporter("MDD Converter"),
                CancellationToken = token
            };
            ctlEvaluatorAlgorithm.ProgressReporter         = progressReporter.GetNew("Evaluate CTL");
            ctlEvaluatorAlgorithm.CancellationToken        = token;

            var stateReward                           = new SymbolicStateRewardCalculationFromSymbolicStateSpaceAlgorithm();
            // Unlike simple, this reduction takes an extra integer argument supplied by the reward
            // algorithm; the event reward algorithm reuses the same delegate.
            stateReward.Evaluate                      = (expr, ints) => EvaluateConstantExpressionsVisitor.ReduceExpression(ints, null, expr, EvaluateConstantExpressionsVisitor.DefaultFunctionEvaluators);
            stateReward.Parse                         = ArithmeticParser.Parse;
            stateReward.Constants                     = constants;
            stateReward.TransitionRateProvider        = transitionRateProvider;
            stateReward.TransitionIdAndIndexMapping   = transitionInfo;
            stateReward.PlaceIdAndIndexMapping        = placeInfo;
            stateReward.PetriNet                      = convertedToWelsatroPetriNet;
            stateReward.LocalMarkings                 = localMarkings;
            stateReward.SymbolicStateSpace            = stSpace;
            stateReward.InputVector                   = pi;
            stateReward.CtlEvaluatorAlgorithm         = ctlEvaluatorAlgorithm;
            stateReward.LocalStateTransitions         = symbolicStateSpaceAlgorithm.LocalStateTransitions;
            stateReward.ProgressReporter              = progressReporter.GetNew("Symbolic State Reward");
            stateReward.CancellationToken             = token;

            // One algorithm instance serves all state rewards; only RewardConfiguration changes
            // between Execute calls, so the inputs set above persist.
            foreach (var rewardConfiguration in stateBasedRewardConfigurations)
            {
                stateReward.RewardConfiguration = rewardConfiguration;
                stateReward.Execute();
                var result = stateReward.Reward;

                // The enum is compared by its underlying value: any policy ranked at or above
                // Simplify reduces each reward before it is stored.
                if (policy >= SymbolicEvaluationPolicy.Simplify)
                    result = simple(result);
                
                // Stored before event and complex rewards are computed, so the complex reward step
                // finds it by name.
                RewardExpressions.Add(rewardConfiguration.ConfigurationName, result);
                AnalysisResults.Add(new AnalysisResultOfReward<Expression>(rewardConfiguration.ConfigurationName, rewardConfiguration.ConfigurationName, result, result.ToString()));
            }

            // Event rewards
            var eventReward = new SymbolicEventRewardCalculationFromSymbolicStateSpaceAlgorithm();
            eventReward.Evaluate                    = stateReward.Evaluate;
            eventReward.Parse                       = ArithmeticParser.Parse;
            eventReward.Constants                   = constants;
            // Unlike the state reward algorithm, this one also receives simple and the policy
            // directly, beyond the reduction applied to its result below.
            eventReward.Reduce                      = simple;
            eventReward.Policy                      = policy;
            eventReward.TransitionIdAndIndexMapping = transitionInfo;
            eventReward.SymbolicStateSpace          = stSpace;
            eventReward.LocalStateTransitions       = symbolicStateSpaceAlgorithm.LocalStateTransitions;
            eventReward.PetriNet                    = convertedToWelsatroPetriNet;
            eventReward.LocalMarkings               = localMarkings;
            eventReward.InputVector                 = pi;
            eventReward.CtlEvaluatorAlgorithm       = ctlEvaluatorAlgorithm;
            eventReward.ProgressReporter            = progressReporter.GetNew("Symbolic Event Reward");
            eventReward.CancellationToken           = token;

            foreach (var eventRewardConfiguration in eventBasedRewardConfigurations)
            {
                eventReward.EventRewardConfiguration = eventRewardConfiguration;
                eventReward.Execute();
                var result = eventReward.Reward;

                if (policy >= SymbolicEvaluationPolicy.Simplify)
                    result = simple(result);

                RewardExpressions.Add(eventRewardConfiguration.ConfigurationName, result);
                AnalysisResults.Add(new AnalysisResultOfReward<Expression>(eventRewardConfiguration.ConfigurationName, eventRewardConfiguration.ConfigurationName, result, result.ToString()));
            }

            // Runs last because it copies RewardExpressions and needs the state and event results
            // already stored there.
            CalculateComplexRewards(constants, simple, token);
        }

        /// <summary>
        /// Solves the symbolic generator for the steady-state distribution, reducing as the policy
        /// asks, and normalises it.
        /// </summary>
        private IVector<Expression> SolveSteadyState(IMatrix<Expression> generator, IConstantProvider constants, Func<Expression, Expression> simple, CancellationToken token)
        {
            // At SimplifyCheck or above, diagonal entries are reduced and written back through the
            // indexer of the matrix passed in.
            if (policy >= SymbolicEvaluationPolicy.SimplifyCheck)
            {
                for (long i = 0; i < generator.Rows; i++)
                    generator[i, i] = simple(generator[i, i]);
            }

            // At SimplifyCheckFast or above, the off-diagonal entries of every row are reduced
            // too; the two inner loops cover j < i and j > i, so this block skips the diagonal.
            if (policy >= SymbolicEvaluationPolicy.SimplifyCheckFast)
            {
                for (long i = 0; i < generator.Rows; i++)
                {
                    for (var j = 0L; j < i; j++)
                        generator[i, j] = simple(generator[i, j]);

                    for (long j = i + 1; j < generator.Columns; j++)
                        generator[i, j] = simple(generator[i, j]);
                }
            }

            var linSolver                            = new SymbolicLuLinearEquationSolver();
            linSolver.Constants                      = constants;
            linSolver.Reduce                         = simple;
            linSolver.Matrix                         = generator;
            // One zero expression per generator column.
            linSolver.InitialGuess                   = Vectors.NewArray(generator.Columns, (Expression)ConstantValue.Create(0));
            linSolver.ProgressReporter               = progressReporter.GetNew("LU Solver");
            linSolver.CancellationToken              = token;
            
            var luDecomp                         = new SymbolicLuDecompositionAlgorithm();
            luDecomp.Constants                   = constants;
            luDecomp.Reduce                      = simple;
            luDecomp.CancellationToken           = token;
            luDecomp.ProgressReporter            = progressReporter.GetNew("LU Decomposition");
            // The decomposition is handed to the solver rather than executed here.
            linSolver.LuDecompositionAlgorithm   = luDecomp;

            linSolver.Execute();

            var pi = linSolver.ResultVector;

            // Raw solution entries are reduced before summing, at the same policy level as the
            // off-diagonal pass.
            if (policy >= SymbolicEvaluationPolicy.SimplifyCheckFast)
            {
                for (long i = 0; i < pi.Length; i++)
                    pi[i] = simple(pi[i]);
            }

            // Normalise
            var sum = pi[0];

            // The sum starts from pi[0], so pi needs at least one entry; the remaining entries are
            // then added, giving 2a + a for pi = [2a, a].
            for (int i = 1; i < pi.Length; i++)
                sum += pi[i];

            for (int i = 0; i < pi.Length; i++)
            {
                // Each entry is divided by the same total, so the entries add to one; in the
                // example they become 2a / (2a + a) and a / (2a + a), and only a later reduction
                // can shorten them.
                pi[i] /= sum;
            }

            // At Simplify or above, quotients like those are reduced before pi is returned to the
            // reward stages.
            if (policy >= SymbolicEvaluationPolicy.Simplify)
            {
                for (long i = 0; i < pi.Length; i++)
                    pi[i] = simple(pi[i]);
            }

            return pi;
        }

        /// <summary>
        /// Computes the complex rewards from the state and event reward expressions, then reports
        /// the summary.
        /// </summary>
        private void CalculateComplexRewards(IConstantProvider constants, Func<Expression, Expression> simple, CancellationToken token)
        {
            // One instance evaluates all complex rewards; only RewardConfiguration changes between
            // Execute calls.
            var complexReward = new SymbolicComplexRewardCalculationAlgorithm();
            // Here Evaluate is simple itself, without the integer argument the state and event
            // rewards use.
            complexReward.Evaluate = simple;
            complexReward.Parse = ArithmeticParser.Parse;
            complexReward.Constants = constants;
            // The copy is taken before the loop, so complex rewards stored during the loop are
            // added to RewardExpressions but are not in the copy the algorithm reads.
            complexReward.RewardExpressions = new Dictionary<string, Expression>(RewardExpressions);
            complexReward.ProgressReporter = progressReporter.GetNew("Complex Reward");
            complexReward.CancellationToken = token;

            // Each result goes through the same optional reduction and storage as the state and
            // event rewards.
            foreach (var rewardConfiguration in rewardBasedRewardConfigurations)
            {
                complexReward.RewardConfiguration = rewardConfiguration;
                complexReward.Execute();
                var result = complexReward.Reward;

                if (policy >= SymbolicEvaluationPolicy.Simplify)
                    result = simple(result);

                RewardExpressions.Add(rewardConfiguration.ConfigurationName, result);
                AnalysisResults.Add(new AnalysisResultOfReward<Expression>(rewardConfiguration.ConfigurationName, rewardConfiguration.ConfigurationName, result, result.ToString()));
            }

            // The summary lists every stored reward (state, event and complex) as name and
            // expression.
            progressReporter.ReportMessage(ReportMessageLevel.Summary, "Summary");

            foreach (var kv in RewardExpressions)
            {
                progressReporter.ReportMessage(ReportMessageLevel.Summary, "{0}: {1}", kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// Calculation errors do not propagate; they become IsSuccessful, ErrorMessage and the
        /// matching reporter calls.
        /// </summary>
        public void Run(CancellationToken token)
        {
            IsRunning = true;

            stopwatch.Start();

            try
            {
                // Explicit and Symbolic each go to their own calculation; any other value throws,
                // and the general catch records it as a failure with that message.
                switch (stateSpaceType)
                {
                    case StateSpaceType.Explicit:
                        CalculateFromExplicitStateSpace(token);
                        break;
                    case StateSpaceType.Symbolic:
                        CalculateFromSymbolicStateSpace(token);
                        break;
                    default:
                        throw new ArgumentException(string.Format("Unknown state space exploration type: {0}", stateSpaceType.ToString()));
                }

                // Set before the completion report, so if reporting throws, the general catch sets
                // it back to false.
                IsSuccessful = true;

                stopwatch.Stop();
                // On success the elapsed time goes to the reporter and to
                // CompletionTimeInMilliseconds.
                progressReporter.ReportCompletion(stopwatch.ElapsedMilliseconds);
                CompletionTimeInMilliseconds = stopwatch.ElapsedMilliseconds;
            }
            catch (OperationCanceledException)
            {
                // Catching this first matters: OperationCanceledException derives from Exception,
                // so in the other order a cancellation would be reported as a failure.
                stopwatch.Stop();
                progressReporter.ReportCancellation(stopwatch.ElapsedMilliseconds);
                IsSuccessful = false;
                // Every cancellation stores this fixed text rather than the exception's message.
                ErrorMessage = "CANCELLED";
                CompletionTimeInMilliseconds = stopwatch.ElapsedMilliseconds;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // The exception message goes out as an error before the failure report with the
                // elapsed time.
                progressReporter.ReportMessage(ReportMessageLevel.Error, ex.Message);
                progressReporter.ReportFailure(stopwatch.ElapsedMilliseconds);
                IsSuccessful = false;
                ErrorMessage = ex.Message;
                CompletionTimeInMilliseconds = stopwatch.ElapsedMilliseconds;
            }

            // Reached after success and after either handled exception; an exception thrown inside
            // a catch block, for instance by the reporter, skips it and leaves IsRunning true.
            IsRunning = false;
        }
    }
}
