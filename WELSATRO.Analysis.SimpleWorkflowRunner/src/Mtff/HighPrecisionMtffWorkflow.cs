/*
 * Computes the mean time to first failure (MTFF) of a stochastic Petri net using EFloat arithmetic
 * at a chosen precision, together with the probability of ending in each failure mode and,
 * optionally, the sensitivities of both to named net variables. Run converts the net and explores
 * its state space symbolically into an MDD. It then uses CTL formulas to split that space into
 * unsafe and safe states, indexes the safe states and builds a sparse generator over them. One
 * linear solve with the reduced generator then yields the MTFF and every failure probability. The
 * sensitivity pass reruns the same composers, solver and buffers with one extra rate provider per
 * variable. Fields filled early in Run (MDD graph, roots, CTL evaluator) must be set before
 * EvaluateCtl runs, and callers read the status properties once Run returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.Markovian.Decomposition;
using WELSATRO.Analysis.Markovian.HighPrecision;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.HighPrecision;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.Observer;
using PeterO.Numbers;
using PetriNetBase;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.Mtff
{
    /// <summary>
    /// Run fills the MDD fields, the CTL evaluator and failureProbabilities as it goes. Callers
    /// then read IsSuccessful, ErrorMessage, CompletionTimeInMilliseconds and AnalysisResults.
    /// Every exception raised in Run is caught and turned into IsSuccessful = false with an
    /// ErrorMessage instead of propagating.
    /// </summary>
    class HighPrecisionMtffWorkflow : IWorkflow
    {
        /// <summary>
        /// Convergence tolerance handed to the BiCGSTAB and Gauss-Seidel solvers; the LU path is
        /// not given it.
        /// </summary>
        private const double Tolerance = 1E-10;
        /// <summary>
        /// Iteration cap for the two iterative solvers, which are also configured with
        /// ConvergenceRequired = true.
        /// </summary>
        private const long MaxIterations = 1000;

        private readonly IProgressReporter progressReporter;
        private readonly Stopwatch stopwatch;

        private readonly PetriNetBase.PetriNet welsatroPetriNet;

        private readonly IList<string> failureModes;
        private readonly AlgorithmType algorithmType;
        private readonly IList<string> sensitivity;

        private readonly int precision;
        private readonly ERounding rounding;

        /// <summary>
        /// Built once from precision and rounding, then shared by every converter, composer and
        /// solver and by the context-taking EFloat calls (Negate, Subtract) in Run.
        /// </summary>
        private readonly EContext precisionContext;

        /// <summary>
        /// Holds every MDD node produced in Run; EvaluateCtl and the Minus and Intersect set
        /// operations read it, so it must be assigned before they run.
        /// </summary>
        private MDDGraph mddGraph;

        /// <summary>
        /// Root of the full reachable state set; EvaluateCtl intersects every CTL result with it,
        /// so all derived roots stay inside the reachable states.
        /// </summary>
        private DDNode<MDDEdge> wholeStateSpaceRoot;

        /// <summary>
        /// Only the states under safeRoot get indices in the generator matrix; unsafeRoot marks the
        /// states whose inflow is turned into absorption rates.
        /// </summary>
        private DDNode<MDDEdge> safeRoot;
        private DDNode<MDDEdge> unsafeRoot;

        /// <summary>
        /// One root per failure mode in failureModes order, so ctlRoots[i], failureModes[i] and
        /// failureProbabilities[i] always refer to the same mode.
        /// </summary>
        private DDNode<MDDEdge>[] ctlRoots;

        private EFloat[] failureProbabilities;

        /// <summary>
        /// Created once in Run and reused for every formula; EvaluateCtl only swaps its
        /// CtlExpression.
        /// </summary>
        private EvaluateCtlExpressionAlgorithm evaluateAlgorithm;

        public HighPrecisionMtffWorkflow(IProgressReporter progressReporter, PetriNetBase.PetriNet welsatroPetriNet, IList<string> failureModes, AlgorithmType algorithmType, IList<string> sensitivity, int precision, ERounding rounding)
        {
            this.progressReporter = progressReporter;

            this.welsatroPetriNet = welsatroPetriNet;

            this.failureModes = failureModes;
            this.algorithmType = algorithmType;
            this.sensitivity = sensitivity;

            this.precision = precision;
            this.rounding = rounding;

            // Both precision and rounding are fixed here, so every step of Run works with the same
            // context.
            precisionContext = EContext.ForPrecisionAndRounding(precision, rounding);

            // Started inside Run only after the buffer provider is created, so a failure during
            // net conversion reports an elapsed time of zero.
            stopwatch = new Stopwatch();
        }

        public void Run(CancellationToken token)
        {
            try
            {
                // Set before any work so a thread polling the volatile flag sees the run in
                // progress; it is cleared at the end on every outcome.
                IsRunning = true;

                // Values come from the current sensitivity configuration, or from the net's
                // defaults when none is set. EFloat.FromDouble converts each double exactly,
                // without rounding to precisionContext.
                var welsatroVariableAssignment =
                    (welsatroPetriNet.CurrentSensitivityConfiguration == null
                        ? welsatroPetriNet.SensitivityNetParameterCollection.GetDefaultValues()
                        : welsatroPetriNet.CurrentSensitivityConfiguration.GetValues()).ToDictionary(kv => kv.Key,
                        kv => EFloat.FromDouble(kv.Value));

                //
                // PetriToolNet conversion
                //

                var petriToolNetConverter = new HighPrecisionPetriToolNetConverterAlgorithm();

                petriToolNetConverter.ProgressReporter = progressReporter.GetNew("Net Converter");
                petriToolNetConverter.CancellationToken = token;

                petriToolNetConverter.InputNet = welsatroPetriNet;
                petriToolNetConverter.VariableValues = welsatroVariableAssignment;
                petriToolNetConverter.PrecisionContext = precisionContext;

                // The converted net feeds the rate providers and the place partitions; the
                // original welsatroPetriNet is still used for exploration and CTL evaluation.
                petriToolNetConverter.Execute();
                var petriToolNet = petriToolNetConverter.OutputNet;

                // Base rate provider; the sensitivity loop builds one more provider per variable
                // from the same converted net.
                var transitionRateProvider = new HighPrecisionTransitionRateProvider(petriToolNet);

                //
                // Buffers
                //

                var highPrecisionBufferProviderFactory = new HighPrecisionBufferProviderFactory();
                // The generator, the rate vectors and all solution vectors come from this
                // disposable provider. Results therefore leave the block only as EFloat scalars.
                using (var highPrecisionBufferProvider = highPrecisionBufferProviderFactory.Make())
                {
                    progressReporter.Start();
                    stopwatch.Start();

                    // Configures the shared default operation context for parallel EFloat
                    // arithmetic before any matrix or vector work starts.
                    OperationContext.Default.Configure(
                        OperationConfigurations.ParallelOfHighPrecision(precisionContext));

                    // Unsafe states are those with no successor or matching any failure mode; for
                    // modes "a" and "b" the formula is "!EX(true)|(a)|(b)".
                    var ctlUnsafe = "!EX(true)"
                                    + String.Join("", failureModes.Select(s => "|(" + s + ")"));

                    progressReporter.ReportMessage(ReportMessageLevel.Status, "Failures: {0}", ctlUnsafe);
                    progressReporter.ReportMessage(ReportMessageLevel.Status, "");

                    //
                    // Symbolic state space generation 
                    //

                    var symbolicStateSpaceComposerAlgorithm = new SymbolicStateSpaceExplorationAlgorithm()
                    {
                        PetriNet = welsatroPetriNet,
                        Partitions = petriToolNet.Places.Select(i => new[] { i.Id }).ToArray()
                    };

                    symbolicStateSpaceComposerAlgorithm.ProgressReporter =
                        progressReporter.GetNew("Symbolic State Space");
                    symbolicStateSpaceComposerAlgorithm.CancellationToken = token;

                    // Each converted place forms its own one-element partition. The resulting Mdd,
                    // KmGroups and LocalStateTransitions are all consumed by later steps.
                    symbolicStateSpaceComposerAlgorithm.Execute();

                    //
                    // MDD conversion
                    //

                    var mddConverterAlgorithm = new MddConverterAlgorithm
                    {
                        PetriToolMdd = symbolicStateSpaceComposerAlgorithm.Mdd
                    };

                    mddConverterAlgorithm.ProgressReporter = progressReporter.GetNew("MDD Converter");
                    mddConverterAlgorithm.CancellationToken = token;

                    mddConverterAlgorithm.Execute();

                    //
                    // MDD conversion
                    //

                    mddGraph = mddConverterAlgorithm.ConvertedMdd;
                    // From here on every state set is a root in mddGraph, and wholeStateSpaceRoot
                    // is the reference set that EvaluateCtl intersects with.
                    wholeStateSpaceRoot = mddConverterAlgorithm.ConvertedRoot;

                    // The converter is handed to the CTL evaluator next, so any further use of it
                    // reports to a null reporter instead of the "MDD Converter" one.
                    mddConverterAlgorithm.ProgressReporter = new NullProgressReporter("MDD Converter");

                    // Must be created before the first EvaluateCtl call, which relies on it along
                    // with mddGraph and wholeStateSpaceRoot.
                    evaluateAlgorithm = new EvaluateCtlExpressionAlgorithm
                    {
                        ProgressReporter = progressReporter.GetNew("CTL"),

                        TargetMddGraph = mddGraph,
                        MddConverterAlgorithm = mddConverterAlgorithm,
                        PetriNet = welsatroPetriNet,
                        PetriToolKmGroups = symbolicStateSpaceComposerAlgorithm.KmGroups,
                        PetriToolStateSpaceMdd = symbolicStateSpaceComposerAlgorithm.Mdd,

                        CancellationToken = token
                    };

                    unsafeRoot = EvaluateCtl(ctlUnsafe);
                    // The safe set is the reachable set minus the unsafe set; only these states
                    // become rows and columns of the generator.
                    safeRoot = mddGraph.TopMddLevel.Minus(wholeStateSpaceRoot, unsafeRoot);

                    // The method group evaluates each mode formula in list order, which keeps
                    // ctlRoots aligned with failureModes.
                    ctlRoots = failureModes.Select(EvaluateCtl).ToArray();

                    //
                    // Symbolic EDD conversion
                    //

                    var lexicographicIndexMapEddBuilder = new LexicographicIndexMapEddBuilder
                    {
                        MddToConvert = mddGraph,
                        RootToConvert = safeRoot,
                    };

                    lexicographicIndexMapEddBuilder.ProgressReporter = progressReporter.GetNew("EDD Converter");
                    lexicographicIndexMapEddBuilder.CancellationToken = token;

                    // The resulting StateSpace is shared by the generator composer and both rate
                    // vector composers, so they all agree on state indices.
                    lexicographicIndexMapEddBuilder.Execute();

                    //
                    // Transition matrix composition
                    //


                    var hpSparseComposerAlgorithm =
                        new HighPrecisionEddSparseGeneratorMatrixComposerAlgorithm
                        {
                            TransitionRateProvider = transitionRateProvider,

                            PrecisionContext = precisionContext,

                            StateSpace = lexicographicIndexMapEddBuilder.StateSpace,
                            LocalStateTransitions = symbolicStateSpaceComposerAlgorithm.LocalStateTransitions,

                            OutputBufferProvider = highPrecisionBufferProvider
                        };

                    hpSparseComposerAlgorithm.ProgressReporter =
                        progressReporter.GetNew("Symbolic Sparse Generator");
                    hpSparseComposerAlgorithm.CancellationToken = token;

                    // GeneratorMatrix is allocated from highPrecisionBufferProvider and covers the
                    // safe states only.
                    hpSparseComposerAlgorithm.Execute();

                    //
                    // Absorption transitions rates subvector composition
                    //

                    var absorptionRateVector = highPrecisionBufferProvider
                        .GetLeftCompatibleVector<EFloat>(hpSparseComposerAlgorithm.GeneratorMatrix);

                    // Builds the absorption rate vector over the safe-state indices, with
                    // unsafeRoot as its constraint; it is subtracted from the generator's diagonal
                    // below.
                    var absorptionRateVectorComposer = new AbsorptionRateVectorComposerOfHighPrecision
                    {
                        PrecisionContext = precisionContext,

                        OutputBufferProvider = highPrecisionBufferProvider,

                        StateSpace = lexicographicIndexMapEddBuilder.StateSpace,
                        LocalStateTransitions = symbolicStateSpaceComposerAlgorithm.LocalStateTransitions,

                        TransitionRateProvider = transitionRateProvider,
                        ConstraintMddGraph = mddGraph,
                        ConstraintMddRoot = unsafeRoot,

                        TargetVector = absorptionRateVector
                    };
                    absorptionRateVectorComposer.ProgressReporter = progressReporter.GetNew("Diagonal composer");
                    absorptionRateVectorComposer.CancellationToken = token;

                    absorptionRateVectorComposer.Execute();

                    //
                    // Diagonal reduction
                    //

                    var generatorMatrix = hpSparseComposerAlgorithm.GeneratorMatrix;

                    // Adds −1 times the absorption vector to the diagonal, so leaving into unsafe
                    // states shows up on each row. For example, a diagonal entry of −3 with
                    // absorption entry 2 becomes −5.
                    generatorMatrix.GetDiagonal().Add(absorptionRateVector, -1);

                    //
                    // Probability of input
                    //

                    var initialGuess = highPrecisionBufferProvider.GetLeftCompatibleVector<EFloat>(generatorMatrix);
                    // Starting vector with 1 at index 0. Each solver also leaves its solution in
                    // the vector passed as InitialGuess, which is why alpha and the failure
                    // probabilities read initialGuess after Execute.
                    initialGuess[0] = EFloat.One;

                    //
                    // Linear equation solving
                    //

                    ILinearEquationSolver<EFloat> linearEquationSolver;

                    // All three branches use the same reduced matrix and right side; they differ
                    // only in method and in whether Tolerance and MaxIterations apply.
                    switch (algorithmType)
                    {
                        case AlgorithmType.Bicgstab:
                            linearEquationSolver = new BicgstabIterationOfHighPrecision
                            {
                                Matrix = generatorMatrix,
                                Tolerance = Tolerance,
                                PrecisionContext = precisionContext,

                                BufferProviderFactory = highPrecisionBufferProviderFactory,

                                InitialGuess = initialGuess,
                                MaxIterations = MaxIterations,
                                RightVector = Vectors.IdentityOfHighPrecision(generatorMatrix.Rows),

                                ConvergenceRequired = true
                            };
                            linearEquationSolver.ProgressReporter = progressReporter.GetNew("BiCGSTAB");
                            linearEquationSolver.CancellationToken = token;
                            break;

                        case AlgorithmType.GaussSeidel:
                            linearEquationSolver = new GaussSeidelIterationOfHighPrecision
                            {
                                PrecisionContext = precisionContext,

                                Tolerance = Tolerance,
                                Matrix = generatorMatrix,
                                InitialGuess = initialGuess,
                                MaxIterations = MaxIterations,
                                RightVector = Vectors.IdentityOfHighPrecision(generatorMatrix.Rows),
                                ConvergenceRequired = true
                            };
                            linearEquationSolver.ProgressReporter = progressReporter.GetNew("Gauss-Seidel");
                            linearEquationSolver.CancellationToken = token;
                            break;

                        case AlgorithmType.Lu:
                            // LU takes no tolerance or iteration cap; its decomposition step is a
                            // separate algorithm with its own reporter and cancellation token.
                            linearEquationSolver = new LuLinearEquationSolverOfHighPrecision
                            {
                                PrecisionContext = precisionContext,

                                BufferProviderFactory = highPrecisionBufferProviderFactory,

                                LuDecompositionAlgorithm =
                                    new LuDecompositionAlgorithmOfHighPrecision
                                    {
                                        PrecisionContext = precisionContext,
                                        ProgressReporter = progressReporter.GetNew("LU"),
                                        CancellationToken = token
                                    },

                                Matrix = generatorMatrix,
                                InitialGuess = initialGuess,
                                RightVector = Vectors.IdentityOfHighPrecision(generatorMatrix.Rows),
                                ProgressReporter = progressReporter.GetNew("LU solver")
                            };
                            // Its ProgressReporter was already set in the initializer, so only the
                            // token is left to assign.
                            linearEquationSolver.CancellationToken = token;
                            break;

                        default:
                            // Any other AlgorithmType reaches the general catch below and becomes
                            // the run's ErrorMessage.
                            throw new NotSupportedException("Unknown algorithm");
                    }

                    // Solves with the reduced generator and the vector from
                    // Vectors.IdentityOfHighPrecision as the right side; the solution x ends up in
                    // initialGuess.
                    linearEquationSolver.Execute();

                    //
                    // Fault mode probabilities
                    //

                    var localAbsorptionProbabilities =
                        highPrecisionBufferProvider.GetLeftCompatibleVector<EFloat>(generatorMatrix);

                    // Despite its name, entry i ends up holding failure mode i's rate vector,
                    // which the sensitivity step needs. It is only filled when sensitivity
                    // variables were requested.
                    var sensitivitySolutions = new IVector<EFloat>[failureModes.Count];

                    // Same settings as the absorption composer, except that its constraint root is
                    // set per failure mode and its rate provider is swapped per sensitivity
                    // variable.
                    var crossmetricComposer = new AbsorptionRateVectorComposerOfHighPrecision
                    {
                        PrecisionContext = precisionContext,

                        OutputBufferProvider = highPrecisionBufferProvider,

                        StateSpace = lexicographicIndexMapEddBuilder.StateSpace,
                        LocalStateTransitions = symbolicStateSpaceComposerAlgorithm.LocalStateTransitions,

                        TransitionRateProvider = transitionRateProvider,
                        ConstraintMddGraph = mddGraph,
                    };

                    crossmetricComposer.ProgressReporter = progressReporter.GetNew("Fault mode composer");
                    crossmetricComposer.CancellationToken = token;

                    // MTFF is the negated sum of the solution. For example, with one safe state,
                    // composed diagonal 0, absorption rate 2 and right side [1], the reduced
                    // matrix is [−2], so x = −0.5 and alpha = 0.5.
                    var alpha = initialGuess.Sum().Negate(precisionContext);
                    failureProbabilities = new EFloat[failureModes.Count];

                    for (int i = 0; i < failureModes.Count; i++)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Status,
                            "Calculating fault mode {0} probability...", failureModes[i]);
                        progressReporter.ReportMessage(ReportMessageLevel.Status, "");

                        crossmetricComposer.ConstraintMddRoot = ctlRoots[i];
                        crossmetricComposer.TargetVector = localAbsorptionProbabilities;
                        crossmetricComposer.Execute();

                        // Mode probability is minus the dot product of x with the mode's rate
                        // vector. Continuing the one-state example, if the whole rate 2 leads into
                        // this mode, p = −(−0.5 × 2) = 1.
                        failureProbabilities[i] = initialGuess.ScalarProduct(localAbsorptionProbabilities).Negate(precisionContext);

                        // Without sensitivity variables, one buffer is overwritten for every mode.
                        // With them, each mode's vector is kept and a fresh buffer is taken,
                        // except after the last mode, where none is needed.
                        if (sensitivity.Count > 0)
                        {
                            sensitivitySolutions[i] = localAbsorptionProbabilities;

                            if (i != failureModes.Count - 1)
                            {
                                localAbsorptionProbabilities =
                                    highPrecisionBufferProvider.GetLeftCompatibleVector<EFloat>(generatorMatrix);
                            }
                        }
                    }

                    //
                    // Sensitivity analysis of MTFF
                    //

                    var currentStepGeneratorMatrix =
                        highPrecisionBufferProvider.GetLeftCompatibleVector<EFloat>(generatorMatrix);

                    var intermediateVector =
                        highPrecisionBufferProvider.GetLeftCompatibleVector<EFloat>(generatorMatrix);

                    // currentStepVector and intermediateVector are one buffer. Per variable it
                    // holds the sensitivity-side absorption vector, then x·Q' as the solver's
                    // right side, then each mode's rate vector in the inner loop. These uses must
                    // stay in this order. Despite its name, currentStepGeneratorMatrix is a vector
                    // that receives the per-variable solution y.
                    var currentStepVector = intermediateVector;

                    var stepMttfSensitivity = new EFloat[sensitivity.Count];
                    // Indexed [failure mode, variable]; the output loop reads it as [i, j] with i
                    // as the mode.
                    var stepSensitivity = new EFloat[failureModes.Count, sensitivity.Count];

                    for (int i = 0; i < sensitivity.Count; i++)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Status,
                            "Calculating MTFF sensitivity to {0}...", sensitivity[i]);
                        progressReporter.ReportMessage(ReportMessageLevel.Status, "");

                        // The base provider is never restored on the composers because nothing
                        // after this loop composes with it again.
                        var sensitivityRateProvider =
                            new HighPrecisionTransitionRateProvider(petriToolNet, sensitivity[i]);

                        hpSparseComposerAlgorithm.TransitionRateProvider = sensitivityRateProvider;
                        // Recomposes the matrix with this variable's provider. The solver is still
                        // given generatorMatrix, the reduced matrix from before this loop.
                        hpSparseComposerAlgorithm.Execute();

                        var sensitivityGeneratorMatrix = hpSparseComposerAlgorithm.GeneratorMatrix;

                        absorptionRateVectorComposer.TransitionRateProvider = sensitivityRateProvider;
                        absorptionRateVectorComposer.TargetVector = currentStepVector;
                        absorptionRateVectorComposer.Execute();

                        // Applies the same diagonal reduction as before, now with the
                        // sensitivity-side absorption vector, so Q' is built the same way as Q.
                        sensitivityGeneratorMatrix.GetDiagonal().Add(currentStepVector, -1);
                        // Left-multiplies x (held in initialGuess) by Q' into intermediateVector.
                        // This overwrites the vector just used on the diagonal, which is no longer
                        // needed.
                        sensitivityGeneratorMatrix.MultiplyFromLeft(initialGuess, intermediateVector);

                        // The solver is reused with the same reduced matrix; only the right side
                        // and the start vector change per variable.
                        linearEquationSolver.Matrix = generatorMatrix;
                        linearEquationSolver.RightVector = intermediateVector;

                        // Cleared so every variable starts from a zero vector; after Execute it
                        // holds y with y·Q = x·Q'.
                        currentStepGeneratorMatrix.Clear();
                        linearEquationSolver.InitialGuess = currentStepGeneratorMatrix;

                        linearEquationSolver.Execute();

                        // Since x·Q equals the fixed right side, y equals −x' when Q' is the
                        // derivative of Q. So sum(y) is the derivative of alpha = −sum(x).
                        stepMttfSensitivity[i] = currentStepGeneratorMatrix.Sum();

                        crossmetricComposer.TransitionRateProvider = sensitivityRateProvider;

                        for (int j = 0; j < failureModes.Count; j++)
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Status,
                                "Calculating {0} probability sensitivity to {1}...", failureModes[j], sensitivity[i]);
                            progressReporter.ReportMessage(ReportMessageLevel.Status, "");

                            crossmetricComposer.ConstraintMddRoot = ctlRoots[j];
                            crossmetricComposer.TargetVector = currentStepVector;
                            crossmetricComposer.Execute();
                            // Computes y·r_j − x·r'_j, where r_j is the kept base rate vector and
                            // r'_j was just composed into currentStepVector. With x' = −y this is
                            // the derivative of p_j = −x·r_j. Overwriting the shared buffer is
                            // fine here because the solve has already finished.
                            stepSensitivity[j, i] = currentStepGeneratorMatrix
                                .ScalarProduct(sensitivitySolutions[j])
                                .Subtract(initialGuess.ScalarProduct(currentStepVector), precisionContext);
                        }
                    }


                    //
                    // Output
                    //

                    AnalysisResults = new List<IAnalysisResult>();

                    progressReporter.ReportMessage(ReportMessageLevel.Status, "");
                    progressReporter.ReportMessage(ReportMessageLevel.Status, "MTFF = {0}", alpha);

                    // Each result carries the EFloat value and its ToString text; result names are
                    // the plain "MTFF" here.
                    AnalysisResults.Add(new AnalysisResultOfMtff<EFloat>("MTFF", alpha, alpha.ToString()));

                    if (sensitivity.Count > 0)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Status, "\tSensitivities for variables:");
                    }

                    for (int i = 0; i < sensitivity.Count; i++)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Status, "\t\t{0}: {1}", sensitivity[i],
                            stepMttfSensitivity[i]);
                        // For a variable "v", the result is named "MTFF_sens_v" and flagged as an
                        // MTFF sensitivity.
                        AnalysisResults.Add(new AnalysisResultOfMtff<EFloat>(String.Format("MTFF_sens_{0}", sensitivity[i]),
                            stepMttfSensitivity[i], stepMttfSensitivity[i].ToString())
                        { SensitivityVariable = sensitivity[i], IsMtffSensitivity = true });
                    }

                    for (var i = 0; i < failureModes.Count; i++)
                    {
                        progressReporter.ReportMessage(ReportMessageLevel.Status, "");
                        progressReporter.ReportMessage(ReportMessageLevel.Status, "Fault mode {0}", failureModes[i]);
                        progressReporter.ReportMessage(ReportMessageLevel.Status, "\tp = {0}", failureProbabilities[i]);

                        // The name is the failure-mode formula itself, flagged as a failure
                        // probability.
                        AnalysisResults.Add(new AnalysisResultOfMtff<EFloat>(failureModes[i],
                            failureProbabilities[i], failureProbabilities[i].ToString()) { IsFailureProbability = true });

                        if (sensitivity.Count > 0)
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Status, "\tSensitivities for variables:");
                        }

                        for (var j = 0; j < sensitivity.Count; j++)
                        {
                            progressReporter.ReportMessage(ReportMessageLevel.Status, "\t\t{0}: {1}", sensitivity[j],
                                stepSensitivity[i, j]);
                            // Named "<mode>_sens_<variable>" and tagged with both the mode and the
                            // variable.
                            AnalysisResults.Add(
                                new AnalysisResultOfMtff<EFloat>(String.Format("{0}_sens_{1}", failureModes[i], sensitivity[j]),
                                    stepSensitivity[i, j], stepSensitivity[i, j].ToString())
                                { SensitivityVariable = sensitivity[j], FailureMode = failureModes[i], IsFailureSensitivity = true });
                        }
                    }

                    progressReporter.ReportMessage(ReportMessageLevel.Status, "");

                    // Completion is reported with the elapsed time read before Stop, and the same
                    // count is stored as the completion time.
                    progressReporter.ReportCompletion(stopwatch.ElapsedMilliseconds);
                    stopwatch.Stop();
                    CompletionTimeInMilliseconds = stopwatch.ElapsedMilliseconds;

                    IsSuccessful = true;
                }
            }
            catch (OperationCanceledException)
            {
                // Caught before the general handler because OperationCanceledException derives
                // from Exception. Each algorithm above receives the token, so cancellation
                // surfaces from there.
                progressReporter.ReportCancellation(stopwatch.ElapsedMilliseconds);
                stopwatch.Stop();

                IsSuccessful = false;
                ErrorMessage = "CANCELED";
            }
            catch (Exception e)
            {
                // The message is both reported and stored, so callers can see it after Run
                // returns.
                progressReporter.ReportMessage(ReportMessageLevel.Error, e.Message);
                progressReporter.ReportFailure(stopwatch.ElapsedMilliseconds);
                stopwatch.Stop();

                IsSuccessful = false;
                ErrorMessage = e.Message;
            }

            // Reached after success, cancellation or failure, because every exception is caught
            // above.
            IsRunning = false;
        }

        /// <summary>
        /// CTL evaluation
        /// </summary>
        private DDNode<MDDEdge> EvaluateCtl(string ctl)
        {
            // Only the expression changes between calls; the graph, net and state space stay as
            // assigned in Run.
            evaluateAlgorithm.CtlExpression = ctl;
            evaluateAlgorithm.Execute();

            // Clips the formula's result to the reachable states, so every returned root is a
            // subset of wholeStateSpaceRoot.
            return mddGraph.TopMddLevel.Intersect(evaluateAlgorithm.CtlResultMddRoot, wholeStateSpaceRoot);
        }

        /// <summary>
        /// Backed by the volatile isRunning field, so a thread polling this property sees the value
        /// Run writes.
        /// </summary>
        public bool IsRunning
        {
            get { return isRunning; }
            private set { isRunning = value; }
        }

        public bool IsSuccessful { get; private set; }
        public string ErrorMessage { get; private set; }
        public long CompletionTimeInMilliseconds { get; private set; }
        public IWorkflowObserver WorkflowObserver { get; set; }

        public List<IAnalysisResult> AnalysisResults { get; private set; }
        private volatile bool isRunning;


    }
}
