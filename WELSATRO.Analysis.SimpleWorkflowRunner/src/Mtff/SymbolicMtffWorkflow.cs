/*
 * Computes, symbolically, the mean time to first failure (MTFF) of a Petri net and the probability
 * of ending in each failure mode, with parameters named in freeParameters kept out of the bound
 * rate values. Run builds the reachable state space as an MDD and uses CTL to split it into an
 * unsafe region and a safe region. The unsafe region holds states with no successor or matching
 * any failure mode. Run then indexes the safe states, builds a symbolic generator over them with
 * absorption rates folded into the diagonal, and solves one LU system. It reads the MTFF and each
 * failure probability from the solution vector and publishes them through the properties and
 * AnalysisResults. EvaluateCtl depends on the mddGraph, wholeStateSpaceRoot and evaluateAlgorithm
 * fields, so it may only be called after Run has set them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using PetriNetBase;
using WELSATRO.Analysis.Common;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.SymbolicComputation;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;
using ZetaModelChecker.TemporalLogics.Arithmetic;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.Mtff
{
    public class SymbolicMtffWorkflow : IWorkflow
    {
        private readonly IProgressReporter progressReporter;
        private readonly Stopwatch stopwatch;

        private readonly PetriNetBase.PetriNet welsatroPetriNet;
        private readonly IList<string> failureModes;
        private readonly SymbolicEvaluationPolicy policy;
        /// <summary>
        /// Stored as a set so that Run can filter parameters with Contains; names in it are left
        /// out of the values given to the transition rate provider.
        /// </summary>
        private readonly HashSet<string> freeParameters;

        //variables for algorithms (initialised in run method)
        private ZetaModelChecker.DecisionDiagrams.MDD.MDDGraph mddGraph;
        /// <summary>
        /// Run sets these in order: the whole reachable space first, then the unsafe root, then the
        /// safe root as their difference; ctlRoots holds one root per failure mode, in the same
        /// order as failureModes.
        /// </summary>
        private DDNode<MDDEdge> wholeStateSpaceRoot;
        private DDNode<MDDEdge> safeRoot;
        private DDNode<MDDEdge> unsafeRoot;
        private DDNode<MDDEdge>[] ctlRoots;
        private EvaluateCtlExpressionAlgorithm evaluateAlgorithm;

        public SymbolicMtffWorkflow(IProgressReporter progressReporter, PetriNetBase.PetriNet welsatroPetriNet, IList<string> failureModes,
            SymbolicEvaluationPolicy policy, IEnumerable<string> freeParameters)
        {
            this.progressReporter = progressReporter;
            this.welsatroPetriNet = welsatroPetriNet;
            this.failureModes = failureModes;
            this.policy = policy;
            // Copied into a new set, so later changes to the caller's sequence do not affect this
            // run, and duplicate names collapse to one.
            this.freeParameters = new HashSet<string>(freeParameters);

            //ensure new DD context is created
            Precision.Context = null;

            stopwatch = new Stopwatch();
        }

        public void Run(CancellationToken token)
        {
            try
            {
                IsRunning = true;
                progressReporter.Start();
                stopwatch.Start();

                // Uses the values of the current sensitivity configuration when one is set, and
                // otherwise the net's default parameter values; the same dictionary feeds both the
                // net converter and the rate provider.
                var parameters = welsatroPetriNet.CurrentSensitivityConfiguration?.GetValues() ??
                                 welsatroPetriNet.SensitivityNetParameterCollection.GetDefaultValues();

                var converter = new PetriToolNetConverterAlgorithm();
                converter.ProgressReporter = progressReporter.GetNew("Net Converter");
                converter.CancellationToken = token;
                converter.InputNet = welsatroPetriNet;
                converter.VariableValues = parameters;
                converter.Execute();
                var convertedNet = converter.OutputNet;

                // Only parameters whose names are not in freeParameters are passed with their
                // values; with freeParameters empty, every parameter is passed.
                var provider = new SymbolicTransitionRateProvider(convertedNet,
                    parameters.Where(kv => !freeParameters.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value));

                // Marks a state unsafe if it has no successor or satisfies any failure mode; for
                // modes "a" and "b" the string is "!EX(true)|(a)|(b)", and with no modes it is
                // just "!EX(true)".
                var ctlFaliures = "!EX(true)" + string.Join("", failureModes.Select(s => "|(" + s + ")"));
                progressReporter.ReportMessage(ReportMessageLevel.Information, "Failures: {0}", ctlFaliures);
                progressReporter.ReportMessage(ReportMessageLevel.Information, "");

                // Each place of the converted net becomes its own partition, holding that place's
                // id alone.
                var statespaceExplorer = new SymbolicStateSpaceExplorationAlgorithm
                {
                    PetriNet = welsatroPetriNet,
                    Partitions = convertedNet.Places.Select(i => new[] {i.Id}).ToArray(),
                    ProgressReporter = progressReporter.GetNew("Symbolic State Space"),
                    CancellationToken = token,
                };
                statespaceExplorer.Execute();

                var mddConverter = new MddConverterAlgorithm
                {
                    PetriToolMdd = statespaceExplorer.Mdd,
                    ProgressReporter = progressReporter.GetNew("MDD Converter"),
                    CancellationToken = token,
                };
                mddConverter.Execute();

                mddGraph = mddConverter.ConvertedMdd;
                wholeStateSpaceRoot = mddConverter.ConvertedRoot;
                // The converter is handed to evaluateAlgorithm next; swapping its reporter keeps
                // any later work it does from reporting through the "MDD Converter" reporter taken
                // from progressReporter.
                mddConverter.ProgressReporter = new NullProgressReporter("MDD Converter");

                evaluateAlgorithm = new EvaluateCtlExpressionAlgorithm
                {
                    ProgressReporter = progressReporter.GetNew("CTL"),
                    TargetMddGraph = mddGraph,
                    MddConverterAlgorithm = mddConverter,
                    PetriNet = welsatroPetriNet,
                    PetriToolKmGroups = statespaceExplorer.KmGroups,
                    PetriToolStateSpaceMdd = statespaceExplorer.Mdd,
                    CancellationToken = token,
                };

                //find the unsafe region using a ctl formula
                unsafeRoot = EvaluateCtl(ctlFaliures);
                // Safe states are the reachable states minus the unsafe ones; only these are
                // indexed below, so unsafe states get no row in the matrix.
                safeRoot = mddGraph.TopMddLevel.Minus(wholeStateSpaceRoot, unsafeRoot);

                //apply an unsafe formula to each failure mode
                ctlRoots = failureModes.Select(EvaluateCtl).ToArray();

                // Indexes only the safe region, so the generator, the vectors and the solution all
                // have one entry per safe state, in this builder's index order.
                var eddBuilder = new LexicographicIndexMapEddBuilder
                {
                    MddToConvert = mddGraph,
                    RootToConvert = safeRoot,
                    ProgressReporter = progressReporter.GetNew("EDD Converter"),
                    CancellationToken = token,
                };
                eddBuilder.Execute();

                // Builds the generator restricted to the safe state space, with rates supplied by
                // provider.
                var generatorComposer = new EddSymbolicGeneratorMatrixComposerAlgorithm
                {
                    Constants = ConstantProvider.Double,
                    TransitionRateProvider = provider,
                    StateSpace = eddBuilder.StateSpace,
                    LocalStateTransitions = statespaceExplorer.LocalStateTransitions,
                    ProgressReporter = progressReporter.GetNew("Symbolic Sparse Generator"),
                    CancellationToken = token,
                };
                generatorComposer.Execute();

                // Composes one absorption-rate entry per safe state, with unsafeRoot as the
                // constraint region, indexed like the generator rows.
                var diagonalComposer = new SymbolicAbsorptionRateVectorComposer
                {
                    Constants = ConstantProvider.Double,
                    StateSpace = eddBuilder.StateSpace,
                    LocalStateTransitions = statespaceExplorer.LocalStateTransitions,
                    TransitionRateProvider = provider,
                    ConstraintMddGraph = mddGraph,
                    ConstraintMddRoot = unsafeRoot,
                    ProgressReporter = progressReporter.GetNew("Diagonal composer"),
                    CancellationToken = token,
                };
                diagonalComposer.Execute();

                var diagonal = diagonalComposer.AbsorptionRateVector;
                var generatorMatrix = generatorComposer.GeneratorMatrix;
                // Folds constant subexpressions; the same delegate is used for the policy passes
                // below and is given to the solver and the LU decomposition.
                Func<Expression, Expression> reduce =
                    EvaluateConstantExpressionsVisitor.ReduceExpression;
                // Subtracting each state's absorption rate from its diagonal counts flow into the
                // unsafe region as outflow of that state; without it the rows would omit the exits
                // to absorbing states.
                for (var i = 0; i < generatorMatrix.Rows; i++)
                    generatorMatrix[i, i] -= diagonal[i];
                // The policy comparisons are cumulative: a policy at or above a level runs that
                // level's pass, so the higher levels reduce more entries before solving.
                if (policy >= SymbolicEvaluationPolicy.Eagerly)
                    for (long i = 0; i < generatorMatrix.Rows; i++)
                    {
                        generatorMatrix[i, i] = reduce(generatorMatrix[i, i]);
                    }
                if (policy >= SymbolicEvaluationPolicy.Maximum)
                    for (long i = 0; i < generatorMatrix.Rows; i++)
                    {
                        // Column i is skipped in both inner loops, leaving the diagonal to the
                        // pass above.
                        for (long j = 0; j < i; j++)
                        {
                            generatorMatrix[i, j] = reduce(generatorMatrix[i, j]);
                        }
                        for (long j = i + 1; j < generatorMatrix.Columns; j++)
                        {
                            generatorMatrix[i, j] = reduce(generatorMatrix[i, j]);
                        }
                    }

                // The initial guess is zero except for a one at index 0.
                var initialVector = Vectors.NewArray(generatorMatrix.Rows, ConstantProvider.Double.Zero());
                initialVector[0] = ConstantProvider.Double.One();

                // RankDeficient is false, so the system is solved as a full-rank one; the
                // right-hand side comes from IdentityOfExpression with index 0, One and Zero.
                var linearEquationSolver = new SymbolicLuLinearEquationSolver
                {
                    RankDeficient = false,
                    Constants = ConstantProvider.Double,
                    Reduce = reduce,
                    Matrix = generatorMatrix,
                    InitialGuess = initialVector,
                    RightVector = Vectors.IdentityOfExpression(generatorMatrix.Rows, 0, ConstantProvider.Double.One(),
                        ConstantProvider.Double.Zero()),
                    ProgressReporter = progressReporter.GetNew("LU Solver"),
                    CancellationToken = token,
                    LuDecompositionAlgorithm = new SymbolicLuDecompositionAlgorithm
                    {
                        Constants = ConstantProvider.Double,
                        Reduce = reduce,
                        EvaluationPolicy = policy,
                        CancellationToken = token,
                        ProgressReporter = progressReporter.GetNew("LU Decomposition")
                    }
                };
                linearEquationSolver.Execute();

                // One array is passed as TargetVector for every failure mode in the loop below.
                var targetVector = Vectors.NewArray(generatorMatrix.Rows, ConstantProvider.Double.Zero());
                // ConstraintMddRoot is left unset here; the loop assigns the root of each failure
                // mode before every Execute.
                var observerComposer = new SymbolicAbsorptionRateVectorComposer
                {
                    Constants = ConstantProvider.Double,
                    StateSpace = eddBuilder.StateSpace,
                    LocalStateTransitions = statespaceExplorer.LocalStateTransitions,
                    TransitionRateProvider = provider,
                    ConstraintMddGraph = mddGraph,
                    ProgressReporter = progressReporter.GetNew("Fault mode composer"),
                    CancellationToken = token,
                };

                // Sums initialVector after the solver has run and negates it; the sign follows
                // from the diagonal made more negative by the absorption rates.
                MTFF = ConstantProvider.Double.Zero();
                for (var i = 0; i < initialVector.Length; i++)
                {
                    MTFF += initialVector[i];
                }
                MTFF = -MTFF;

                // Unless the policy is below Once, the final expression is reduced once.
                if (policy >= SymbolicEvaluationPolicy.Once)
                    MTFF = reduce(MTFF);

                FailureProbabilities = new Expression[failureModes.Count];
                for (var i = 0; i < failureModes.Count; i++)
                {
                    progressReporter.ReportMessage(ReportMessageLevel.Information,
                        "Calculating fault mode {0} probability...", failureModes[i]);
                    progressReporter.ReportMessage(ReportMessageLevel.Information, "");
                    // Points the composer at the states of failure mode i, so targetVector is
                    // filled for that mode before the dot product below.
                    observerComposer.ConstraintMddRoot = ctlRoots[i];
                    observerComposer.TargetVector = targetVector;
                    observerComposer.Execute();

                    // Dot product of the post-solve initialVector with targetVector, negated below
                    // in the same way as MTFF.
                    Expression result = ConstantProvider.Double.Zero();
                    for (var j = 0; j < initialVector.Length; j++)
                    {
                        result += initialVector[j] * targetVector[j];
                    }
                    FailureProbabilities[i] = -result;
                    // Reduces entries 0 through i on each pass, so with three modes entry 0 is
                    // reduced three times and the last entry once.
                    if (policy >= SymbolicEvaluationPolicy.Once)
                        for (var k = 0; k <= i; k++)
                        {
                            FailureProbabilities[k] = reduce(FailureProbabilities[k]);
                        }
                }

                // Ordered with MTFF first, then one entry per failure mode in failureModes order,
                // each flagged as a failure probability.
                AnalysisResults = new List<AnalysisResult.IAnalysisResult>();
                AnalysisResults.Add(new AnalysisResult.AnalysisResultOfMtff<Expression>(
                    "MTFF", MTFF, MTFF.ToString()));
                for (int i = 0; i < failureModes.Count; i++)
                {
                    AnalysisResults.Add(new AnalysisResult.AnalysisResultOfMtff<Expression>(
                        failureModes[i], FailureProbabilities[i], FailureProbabilities[i].ToString())
                    {
                        FailureMode = failureModes[i],
                        IsFailureProbability = true,
                    });
                }

                progressReporter.ReportMessage(ReportMessageLevel.Information, "");
                progressReporter.ReportMessage(ReportMessageLevel.Information, "MTFF = {0}", MTFF);
                for (int i = 0; i < failureModes.Count; i++)
                {
                    progressReporter.ReportMessage(ReportMessageLevel.Information, "");
                    progressReporter.ReportMessage(ReportMessageLevel.Information, "Fault mode {0}", failureModes[i]);
                    progressReporter.ReportMessage(ReportMessageLevel.Information, "\tp = {0}",
                        FailureProbabilities[i]);
                }
                progressReporter.ReportMessage(ReportMessageLevel.Information, "");

                // Completion is reported with the elapsed time read before Stop;
                // CompletionTimeInMilliseconds reads it again after Stop.
                progressReporter.ReportCompletion(stopwatch.ElapsedMilliseconds);
                stopwatch.Stop();

                CompletionTimeInMilliseconds = stopwatch.ElapsedMilliseconds;
                IsSuccessful = true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation through the token surfaces here as OperationCanceledException, and
                // ErrorMessage is set to the fixed text "CANCELED".
                progressReporter.ReportCancellation(stopwatch.ElapsedMilliseconds);
                stopwatch.Stop();
                IsSuccessful = false;
                ErrorMessage = "CANCELED";
            }
            catch (Exception e)
            {
                // Any other exception is reported at Error level, and its message is kept in
                // ErrorMessage.
                progressReporter.ReportMessage(ReportMessageLevel.Error, e.Message);
                progressReporter.ReportFailure(stopwatch.ElapsedMilliseconds);
                stopwatch.Stop();
                IsSuccessful = false;
                ErrorMessage = e.Message;
            }
            // Reached after success and after either catch, so observers of IsRunning see the run
            // end in each of these cases.
            IsRunning = false;
        }

        /// <summary>
        /// Limits the CTL result to reachable states by intersecting it with wholeStateSpaceRoot;
        /// each call overwrites CtlExpression on the shared algorithm, so results must be taken
        /// before the next call.
        /// </summary>
        private DDNode<MDDEdge> EvaluateCtl(string ctl)
        {
            evaluateAlgorithm.CtlExpression = ctl;
            evaluateAlgorithm.Execute();
            return mddGraph.TopMddLevel.Intersect(evaluateAlgorithm.CtlResultMddRoot, wholeStateSpaceRoot);
        }

        /// <summary>
        /// Volatile, so a thread polling IsRunning sees the value written by the thread running
        /// Run.
        /// </summary>
        private volatile bool isRunning;

        public bool IsRunning
        {
            get => isRunning;
            private set => isRunning = value;
        }

        /// <summary>
        /// These are assigned late in Run, so after a failed or cancelled run they may keep their
        /// earlier values, which are null on a new instance.
        /// </summary>
        public Expression MTFF { get; private set; }
        public Expression[] FailureProbabilities { get; private set; }
        public bool IsSuccessful { get; private set; }
        public string ErrorMessage { get; private set; }
        public long CompletionTimeInMilliseconds { get; private set; }
        public Observer.IWorkflowObserver WorkflowObserver { get; set; }
        public List<AnalysisResult.IAnalysisResult> AnalysisResults { get; private set; }
    }
}
