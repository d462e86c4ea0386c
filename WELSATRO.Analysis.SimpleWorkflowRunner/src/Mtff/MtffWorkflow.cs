/*
 * Computes the mean time to first failure of a Petri net model and, for each failure mode, the
 * probability that it is the one reached first, optionally with derivatives of both with respect
 * to named net variables. Run converts the net, explores its reachable states symbolically, marks
 * as unsafe every state with no successor or matching a failure-mode CTL formula, and builds a
 * sparse generator over the remaining safe states only. One linear solve on that generator, with
 * rates into unsafe states taken off its diagonal, gives a vector whose sum and dot products with
 * per-mode absorption rate vectors yield every result. The factory holds the inputs and makes
 * workflows, and each workflow's fields are filled by a single Run call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using WELSATRO.Analysis.Common;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Markovian.Decomposition;
using WELSATRO.Analysis.Markovian.Steadystate;
using WELSATRO.Analysis.PetriNet;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.Mtff
{
    /// <summary>
    /// Holds the decision-diagram state between Run and EvaluateCtl, and exposes status and results
    /// once Run returns.
    /// </summary>
    internal class MtffWorkflow : IWorkflow
    {
        /// <summary>
        /// Stopping tolerance and iteration cap are handed to BiCGSTAB and Gauss-Seidel only; the
        /// LU solver is not given them.
        /// </summary>
        private const double Tolerance = 1e-10;
        private const long MaxIterations = 1000;

        private readonly IProgressReporter progressReporter;
        private readonly Stopwatch stopwatch;

        private readonly PetriNetBase.PetriNet welsatroPetriNet;
        private readonly IList<string> failureModes;
        private readonly AlgorithmType algorithmType;
        private readonly IList<string> sensitivity;

        /// <summary>
        /// EvaluateCtl reads mddGraph and wholeStateSpaceRoot, so both must be set before its first
        /// call.
        /// </summary>
        private MDDGraph mddGraph;
        private DDNode<MDDEdge> wholeStateSpaceRoot;
        private DDNode<MDDEdge> safeRoot;
        private DDNode<MDDEdge> unsafeRoot;
        /// <summary>
        /// One root per failure mode, in failureModes order; index i lines up with
        /// failureProbabilities[i] and with the first index of the sensitivity table.
        /// </summary>
        private DDNode<MDDEdge>[] ctlRoots;

        private double[] failureProbabilities;

        private EvaluateCtlExpressionAlgorithm evaluateAlgorithm;

        public MtffWorkflow(IProgressReporter progressReporter, PetriNetBase.PetriNet welsatroPetriNet, IList<string> failureModes, AlgorithmType algorithmType, IList<string> sensitivity)
        {
            this.progressReporter = progressReporter;
            this.welsatroPetriNet = welsatroPetriNet;
            this.failureModes = failureModes;
            this.algorithmType = algorithmType;
            this.sensitivity = sensitivity;
            // Precision.Context is set through the type, not this instance, so the change reaches
            // any other code that reads it.
            Precision.Context = null;
            stopwatch = new Stopwatch();
        }

        public void Run(CancellationToken token)
        {
            try
            {
                IsRunning = true;

                // The net's current sensitivity configuration wins when it is set; otherwise the
                // parameter collection's default values are used.
                var netVars = welsatroPetriNet.CurrentSensitivityConfiguration == null ? welsatroPetriNet.SensitivityNetParameterCollection.GetDefaultValues() : welsatroPetriNet.CurrentSensitivityConfiguration.GetValues();
                
                var converter = new PetriToolNetConverterAlgorithm
                {
                    ProgressReporter = progressReporter.GetNew("Net Converter"),
                    CancellationToken = token,
                    InputNet = welsatroPetriNet,
                    VariableValues = netVars
                };
                converter.Execute();
                var net = converter.OutputNet;

                // The null variable marks the base rates, as opposed to the per-variable providers
                // built in the sensitivity loop, which are combined with this provider's solution.
                var transitionProvider = new TransitionRateProvider(net, null);

                var bufferProviderFactory = new DisposingBufferProviderFactory();

                // Every vector and matrix below comes from bufferProvider and is used only inside
                // this block, so all results are copied into plain doubles before the block ends.
                using (var bufferProvider = bufferProviderFactory.Make())
                {
                    progressReporter.Start();
                    stopwatch.Start();

                    // Changes the shared default operation context, so later operations that use
                    // it run in parallel.
                    OperationContext.Default.Configure(OperationConfigurations.Parallel());

                    // For failure modes "a" and "b" this builds "!EX(true)|(a)|(b)": states with
                    // no successor, or satisfying any mode, are unsafe and end the run.
                    var failures = "!EX(true)" + string.Join("", failureModes.Select(s => "|(" + s + ")"));
                    progressReporter.ReportMessage(ReportMessageLevel.Info, "Failures: {0}", failures);
                    progressReporter.ReportMessage(ReportMessageLevel.Info, "");

                    var stateSpaceExplorer = new SymbolicStateSpaceExplorationAlgorithm
                    {
                        PetriNet = welsatroPetriNet,
                        Partitions = net.Places.Select(i => new[] {i.Id}).ToArray(),
                        ProgressReporter = progressReporter.GetNew("Symbolic State Space"),
                        CancellationToken = token
                    };
                    stateSpaceExplorer.Execute();

                    
                    var mddConverter = new MddConverterAlgorithm
                    {
                        PetriToolMdd = stateSpaceExplorer.Mdd,
                        ProgressReporter = progressReporter.GetNew("MDD Converter"),
                        CancellationToken = token
                    };
                    mddConverter.Execute();
                    mddGraph = mddConverter.ConvertedMdd;
                    wholeStateSpaceRoot = mddConverter.ConvertedRoot;
                    // The converter is handed to the CTL evaluator below, and from here on its
                    // progress goes to a null reporter instead of the converter's earlier
                    // reporter.
                    mddConverter.ProgressReporter = new NullProgressReporter("MDD Converter");

                    evaluateAlgorithm = new EvaluateCtlExpressionAlgorithm
                    {
                        ProgressReporter = this.progressReporter.GetNew("CTL"),
                        TargetMddGraph = mddGraph,
                        MddConverterAlgorithm = mddConverter,
                        PetriNet = welsatroPetriNet,
                        PetriToolKmGroups = stateSpaceExplorer.KmGroups,
                        PetriToolStateSpaceMdd = stateSpaceExplorer.Mdd,
                        CancellationToken = token
                    };

                    // Unsafe states are reachable states that are deadlocked or match any failure
                    // mode; safe states are all other reachable states.
                    unsafeRoot = EvaluateCtl(failures);
                    safeRoot = mddGraph.TopMddLevel.Minus(wholeStateSpaceRoot, unsafeRoot);

                    // Each mode is evaluated alone so that absorption into unsafe states can be
                    // split per mode later.
                    ctlRoots = failureModes.Select(EvaluateCtl).ToArray();

                    // Only safe states get an index, so the generator and every vector built from
                    // it have one entry per safe state; unsafe states enter only through
                    // absorption rates.
                    var eddConverter = new LexicographicIndexMapEddBuilder
                    {
                        MddToConvert = mddGraph,
                        RootToConvert = safeRoot,
                        ProgressReporter = progressReporter.GetNew("EDD Converter"),
                        CancellationToken = token
                    };
                    eddConverter.Execute();

                    var composer = new EddSparseGeneratorMatrixComposerAlgorithm
                    {
                        TransitionRateProvider = transitionProvider,
                        StateSpace = eddConverter.StateSpace,
                        LocalStateTransitions = stateSpaceExplorer.LocalStateTransitions,
                        OutputBufferProvider = bufferProvider,
                        ProgressReporter = progressReporter.GetNew("Symbolic Sparse Generator"),
                        CancellationToken = token
                    };
                    composer.Execute();

                    // Filled by diagComposer with each safe state's rate into states under
                    // unsafeRoot; it is not the solver's right-hand side.
                    var rightVector = bufferProvider.GetLeftCompatibleVector<double>(composer.GeneratorMatrix);

                    var diagComposer = new AbsorptionRateVectorComposer
                    {
                        OutputBufferProvider = bufferProvider,
                        StateSpace = eddConverter.StateSpace,
                        LocalStateTransitions = stateSpaceExplorer.LocalStateTransitions,
                        TransitionRateProvider = transitionProvider,
                        ConstraintMddGraph = mddGraph,
                        ConstraintMddRoot = unsafeRoot,
                        ProgressReporter = progressReporter.GetNew("Diagonal composer"),
                        CancellationToken = token,
                        TargetVector = rightVector
                    };
                    diagComposer.Execute();

                    var generatorMatrix = composer.GeneratorMatrix;
                    // Adds -1 times the absorption rate to each diagonal entry: if the composed
                    // entry is -3 and the state moves to unsafe states at total rate 2, it becomes
                    // -5.
                    generatorMatrix.GetDiagonal().Add(rightVector, -1);
                    var initialGuess = bufferProvider.GetLeftCompatibleVector<double>(generatorMatrix);
                    // The solve starts from weight 1 at state index 0, and the solution is read
                    // back from this same vector (mttf, failure probabilities, sensitivities), so
                    // it serves as both start and output.
                    initialGuess[0] = 1;

                    ILinearEquationSolver<double> linSolver;
                    const double tolerance = Tolerance;
                    const long maxIterations = MaxIterations;
                    // The default branch throws, which the general catch below turns into
                    // ErrorMessage "Unknown algorithm".
                    switch (algorithmType)
                    {
                        case AlgorithmType.Bicgstab:
                            linSolver = new BicgstabIteration
                            {
                                Matrix = generatorMatrix,
                                BufferProviderFactory = bufferProviderFactory,
                                InitialGuess = initialGuess,
                                RightVector = Vectors.Identity(generatorMatrix.Rows),
                                Tolerance = tolerance,
                                MaxIterations = maxIterations,ConvergenceRequired = true,
                                ProgressReporter = progressReporter.GetNew("BiCGSTAB"),
                                CancellationToken = token
                            };
                            break;
                        case AlgorithmType.GaussSeidel:
                            linSolver = new GaussSeidelIteration
                            {
                                Matrix = generatorMatrix,
                                InitialGuess = initialGuess,
                                RightVector = Vectors.Identity(generatorMatrix.Rows),
                                Tolerance = tolerance,
                                MaxIterations = maxIterations,
                                ConvergenceRequired = true,
                                ProgressReporter = progressReporter.GetNew("Gauss-Seidel"),
                                CancellationToken = token
                            };
                            break;
                        case AlgorithmType.Lu:
                            linSolver = new LuLinearEquationSolver
                            {
                                BufferProviderFactory = bufferProviderFactory,
                                Matrix = generatorMatrix,
                                InitialGuess = initialGuess,
                                RightVector = Vectors.Identity(generatorMatrix.Rows),
                                LuDecompositionAlgorithm = new LuDecompositionAlgorithm
                                {
                                    ProgressReporter = progressReporter.GetNew("LU"),
                                    CancellationToken = token
                                },
                                ProgressReporter = progressReporter.GetNew("LU solver"),
                                CancellationToken = token
                            };
                            break;
                        default:
                            throw new NotSupportedException("Unknown algorithm");
                    }
                    linSolver.Execute();

                    var currentVector = bufferProvider.GetLeftCompatibleVector<double>(generatorMatrix);
                    IVector<double>[] failureRateVectors = new IVector<double>[failureModes.Count];
                    var failureRateComposer = new AbsorptionRateVectorComposer
                    {
                        OutputBufferProvider = bufferProvider,
                        StateSpace = eddConverter.StateSpace,
                        LocalStateTransitions = stateSpaceExplorer.LocalStateTransitions,
                        TransitionRateProvider = transitionProvider,
                        ConstraintMddGraph = mddGraph,
                        ProgressReporter = progressReporter.GetNew("Fault mode composer"),
                        CancellationToken = token
                    };

                    // The solution entries are negative expected times in each safe state, so MTFF
                    // is minus their sum; with one safe state of exit rate 2 and right side 1,
                    // x·(-2) = 1 gives x = -0.5 and MTFF 0.5.
                    var mttf = -initialGuess.Sum();

                    failureProbabilities = new double[failureModes.Count];
                    for (var i = 0; i < failureModes.Count; i++)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating fault mode {0} probability...", failureModes[i]);
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "");

                        failureRateComposer.ConstraintMddRoot = ctlRoots[i];
                        failureRateComposer.TargetVector = currentVector;
                        failureRateComposer.Execute();

                        // Probability that mode i ends the run is the expected time in each state
                        // times its rate into that mode; in the one-state example with all rate 2
                        // going to the mode, -(-0.5·2) = 1.
                        failureProbabilities[i] = -initialGuess.ScalarProduct(currentVector);

                        // With sensitivities requested each mode keeps its own rate vector for the
                        // derivative formula; the last mode keeps currentVector itself, so no
                        // spare vector is allocated.
                        if (sensitivity.Count > 0)
                        {
                            failureRateVectors[i] = currentVector;
                            if (i != failureModes.Count - 1)
                            {
                                currentVector = bufferProvider.GetLeftCompatibleVector<double>(generatorMatrix);
                            }
                        }
                    }

                    var generatorTimesInitialVector = bufferProvider.GetLeftCompatibleVector<double>(generatorMatrix);
                    var solverInitialGuess = bufferProvider.GetLeftCompatibleVector<double>(generatorMatrix);

                    // tmpCurrentVector and generatorTimesInitialVector are the same vector; each
                    // use below finishes before the next write overwrites it, so this order must
                    // be kept.
                    var tmpCurrentVector = generatorTimesInitialVector;

                    var mttfWts = new double[sensitivity.Count];
                    // Indexed [failure mode, sensitivity variable].
                    var mttfFms = new double[failureModes.Count, sensitivity.Count];

                    for (var i = 0; i < sensitivity.Count; i++)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating MTFF sensitivity to {0}...", sensitivity[i]);
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "");

                        // The sensitivity variable's name is passed where the base provider got
                        // null; the composers below are rebuilt with this provider for the current
                        // variable.
                        var sensitivityRateProvider = new TransitionRateProvider(net, sensitivity[i]);
                        composer.TransitionRateProvider = sensitivityRateProvider;
                        composer.Execute();
                        var matrix = composer.GeneratorMatrix;

                        diagComposer.TransitionRateProvider = sensitivityRateProvider;
                        diagComposer.TargetVector = tmpCurrentVector;
                        diagComposer.Execute();
                        // matrix is the generator under the sensitivity provider, with that
                        // provider's absorption rates taken off its diagonal in the same way as
                        // the base matrix.
                        matrix.GetDiagonal().Add(tmpCurrentVector, -1);

                        // Writes x·Q' over the shared vector; the diagonal step has already
                        // consumed its previous contents.
                        matrix.MultiplyFromLeft(initialGuess, generatorTimesInitialVector);

                        // Differentiating x·Q = b gives y·Q = x·Q' with y = -x', so y comes from
                        // the base matrix again with only a new right side.
                        linSolver.Matrix = generatorMatrix;
                        linSolver.RightVector = generatorTimesInitialVector;

                        // The previous variable's result still sits in this vector, so it is
                        // zeroed before serving as the start value.
                        solverInitialGuess.Clear();
                        linSolver.InitialGuess = solverInitialGuess;
                        linSolver.Execute();
                        // MTFF = -sum(x), so its derivative is -sum(x') = sum(y).
                        mttfWts[i] = solverInitialGuess.Sum();

                        failureRateComposer.TransitionRateProvider = sensitivityRateProvider;
                        for (var j = 0; j < failureModes.Count; j++)
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating {0} probability sensitivity to {1}...", failureModes[j], sensitivity[i]);
                            progressReporter.ReportMessage(ReportMessageLevel.Info, "");

                            failureRateComposer.ConstraintMddRoot = ctlRoots[j];
                            failureRateComposer.TargetVector = tmpCurrentVector;
                            failureRateComposer.Execute();

                            // From p = -x·r follows p' = -x'·r - x·r' = y·r - x·r';
                            // failureRateVectors[j] holds r for mode j and tmpCurrentVector now
                            // holds r'.
                            mttfFms[j, i] = solverInitialGuess.ScalarProduct(failureRateVectors[j]) - initialGuess.ScalarProduct(tmpCurrentVector);
                        }
                    }

                    // The list is assigned only after every number is computed, so a failure
                    // before this point leaves AnalysisResults null.
                    AnalysisResults = new List<IAnalysisResult>();

                    progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                    progressReporter.ReportMessage(ReportMessageLevel.Info, "MTFF = {0}", mttf);
                    // Results are listed as MTFF, then its sensitivities, then each failure
                    // probability followed by its sensitivities; values are formatted with the
                    // invariant culture.
                    AnalysisResults.Add(new AnalysisResultOfMtff<double>("MTFF", mttf, mttf.ToString(CultureInfo.InvariantCulture)));
                    if (sensitivity.Count > 0)
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "\tSensitivities for variables:");
                    for (var j = 0; j < sensitivity.Count; j++)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "\t\t{0}: {1}", sensitivity[j], mttfWts[j]);
                        // Entries are named "MTFF_sens_" plus the variable name and flagged as
                        // MTFF sensitivities.
                        AnalysisResults.Add(new AnalysisResultOfMtff<double>(string.Format("MTFF_sens_{0}", sensitivity[j]), mttfWts[j], mttfWts[j].ToString(CultureInfo.InvariantCulture)) {SensitivityVariable = sensitivity[j], IsMtffSensitivity = true});
                    }

                    for (var i = 0; i < failureModes.Count; i++)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "Fault mode {0}", failureModes[i]);
                        progressReporter.ReportMessage(ReportMessageLevel.Info, "\tp = {0}", failureProbabilities[i]);
                        AnalysisResults.Add(new AnalysisResultOfMtff<double>(failureModes[i], failureProbabilities[i], failureProbabilities[i].ToString(CultureInfo.InvariantCulture)) {IsFailureProbability = true});
                        if (sensitivity.Count > 0)
                            progressReporter.ReportMessage(ReportMessageLevel.Info, "\tSensitivities for variables:");
                        for (var j = 0; j < sensitivity.Count; j++)
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Info, "\t\t{0}: {1}", sensitivity[j], mttfFms[i, j]);
                            // Entries are named mode, "_sens_", variable, and carry both the mode
                            // and the variable.
                            AnalysisResults.Add(new AnalysisResultOfMtff<double>(string.Format("{0}_sens_{1}", failureModes[i], sensitivity[j]), mttfFms[i, j], mttfFms[i, j].ToString(CultureInfo.InvariantCulture)) {SensitivityVariable = sensitivity[j], FailureMode = failureModes[i], IsFailureSensitivity = true});
                        }
                    }

                    progressReporter.ReportMessage(ReportMessageLevel.Info, "");
                    // The completion report gets the time before the stopwatch stops;
                    // CompletionTimeInMilliseconds is set only on success.
                    progressReporter.ReportCompletion(stopwatch.ElapsedMilliseconds);
                    stopwatch.Stop();
                    CompletionTimeInMilliseconds = stopwatch.ElapsedMilliseconds;
                    IsSuccessful = true;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation arrives as OperationCanceledException from the algorithms given the
                // token; catching it ahead of the general handler makes ErrorMessage "CANCELED"
                // rather than the exception text.
                progressReporter.ReportCancellation(stopwatch.ElapsedMilliseconds);
                stopwatch.Stop();
                IsSuccessful = false;
                this.ErrorMessage = "CANCELED";
            }
            catch (Exception ex)
            {
                // Any other exception leaves IsSuccessful false and ErrorMessage set to the
                // exception text.
                progressReporter.ReportMessage(ReportMessageLevel.Error, ex.Message);
                progressReporter.ReportFailure(stopwatch.ElapsedMilliseconds);
                stopwatch.Stop();
                IsSuccessful = false;
                this.ErrorMessage = ex.Message;
            }
            // Reached after success and after either catch, so IsRunning is cleared on every path
            // that does not throw again.
            IsRunning = false;
        }

        public bool IsRunning { get { return isRunning; } private set { this.isRunning = value; } }
        /// <summary>
        /// Volatile so that another thread polling IsRunning sees the change.
        /// </summary>
        private volatile bool isRunning;

        public bool IsSuccessful { get; private set; }

        public string ErrorMessage { get; private set; }

        public long CompletionTimeInMilliseconds { get; private set; }

        public Observer.IWorkflowObserver WorkflowObserver { get; set; }

        public List<IAnalysisResult> AnalysisResults { get; private set; }

        /// <summary>
        /// Sets the expression on the shared evaluator, runs it, and intersects its result with the
        /// explored state space, so the returned root holds only reachable states; mddGraph,
        /// wholeStateSpaceRoot and evaluateAlgorithm must be set first.
        /// </summary>
        private DDNode<MDDEdge> EvaluateCtl(string ctl)
        {
            evaluateAlgorithm.CtlExpression = ctl;
            evaluateAlgorithm.Execute();
            return mddGraph.TopMddLevel.Intersect(evaluateAlgorithm.CtlResultMddRoot, wholeStateSpaceRoot);
        }
    }

    /// <summary>
    /// Stores the workflow inputs and creates a new MtffWorkflow for each progress reporter, all
    /// sharing the same input lists.
    /// </summary>
    public class MtffWorkflowFactory : IWorkflowFactory
    {
        private readonly PetriNetBase.PetriNet welsatroPetriNet;
        private readonly IList<string> failureModes;
        private readonly AlgorithmType algorithmType;
        private readonly IList<string> sensitivity;

        public string Name { get { return "MTFF"; } }

        public MtffWorkflowFactory(PetriNetBase.PetriNet welsatroPetriNet, IList<string> failureModes, AlgorithmType algorithmType, IList<string> sensitivity = null)
        {
            this.welsatroPetriNet = welsatroPetriNet;
            this.failureModes = failureModes;
            this.algorithmType = algorithmType;
            // A missing sensitivity list becomes empty, so the workflow can read sensitivity.Count
            // without a null check; failureModes gets no such default.
            this.sensitivity = sensitivity ?? new List<string>();
        }

        public IWorkflow MakeWorkflow(IProgressReporter progressReporter)
        {
            return new MtffWorkflow(progressReporter, welsatroPetriNet, failureModes, algorithmType, sensitivity);
        }
    }
}
