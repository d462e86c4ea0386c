/*
 * Computes the mean time to first failure of a Petri net, and the probability of failing through
 * each named failure mode, as symbolic expressions in which any parameter listed as free stays
 * unevaluated. Run follows a fixed pipeline. It converts the net with the chosen parameter values
 * and explores the reachable states symbolically. It uses CTL to split those states into unsafe
 * ones (deadlocks or any failure mode) and safe ones. It then builds a generator matrix over the
 * safe states and solves one LU system, and both kinds of result come from that single solution.
 * Decision-diagram roots are kept in fields because the CTL helper and later steps read them.
 * Results are published through properties at the end of Run.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.HighPrecision;
using ZetaModelChecker.DecisionDiagrams;
using WELSATRO.Analysis.PetriNet.SymbolicComputation;
using PeterO.Numbers;
using PetriNetBase;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using WELSATRO.Analysis.Common;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.Observer;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;
using ZetaModelChecker.TemporalLogics.Arithmetic;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.Mtff
{
    class HighPrecisionSymbolicMtffWorkflow : IWorkflow
    {
        private readonly IProgressReporter progressReporter;
        private readonly Stopwatch stopwatch;
        private readonly PetriNetBase.PetriNet welsatroPetriNet;
        private readonly IList<string> failureModes;
        private readonly SymbolicEvaluationPolicy policy;
        /// <summary>
        /// Stored as a set because Run only tests membership in it when it filters the parameter
        /// values.
        /// </summary>
        private readonly HashSet<string> freeParameters;
        /// <summary>
        /// These five fields are assigned during Run, and EvaluateCtl reads mddGraph,
        /// wholeStateSpaceRoot and evaluateAlgorithm, so EvaluateCtl must not be called before they
        /// are set.
        /// </summary>
        private MDDGraph mddGraph;
        private DDNode<MDDEdge> wholeStateSpaceRoot;
        private DDNode<MDDEdge> safeRoot;
        private DDNode<MDDEdge> unsafeRoot;
        private DDNode<MDDEdge>[] ctlRoots;
        private EvaluateCtlExpressionAlgorithm evaluateAlgorithm;
        /// <summary>
        /// Volatile so that another thread polling IsRunning sees the value Run writes.
        /// </summary>
        private volatile bool isRunning = false;
        
        public HighPrecisionSymbolicMtffWorkflow(IProgressReporter progressReporter, PetriNetBase.PetriNet welsatroPetriNet, IList<string> failureModes, SymbolicEvaluationPolicy policy, IEnumerable<string> freeParameters, int precision, ERounding rounding)
        {
            this.progressReporter = progressReporter;
            this.welsatroPetriNet = welsatroPetriNet;
            this.failureModes = failureModes;
            this.policy = policy;
            this.freeParameters = new HashSet<string>(freeParameters);
            // Assigns the shared static precision context when the workflow is constructed, not
            // when it runs. Constructing another workflow before this one runs replaces the
            // context this one will use.
            Common.Precision.Context = EContext.ForPrecisionAndRounding(precision, rounding);
            stopwatch = new Stopwatch();
        }

        public void Run(CancellationToken token)
        {
            try
            {
                IsRunning = true;
                progressReporter.Start();
                stopwatch.Start();
                // Uses the net's current sensitivity configuration when there is one, otherwise
                // the default parameter values, and converts each double to an EFloat.
                var parameters = (welsatroPetriNet.CurrentSensitivityConfiguration == null ? welsatroPetriNet.SensitivityNetParameterCollection.GetDefaultValues() : welsatroPetriNet.CurrentSensitivityConfiguration.GetValues()).ToDictionary(kv => kv.Key, kv => EFloat.FromDouble(kv.Value));
                // The net converter receives every parameter value, free parameters included.
                var netConverterAlgorithm = new HighPrecisionPetriToolNetConverterAlgorithm {PrecisionContext = Common.Precision.Context, ProgressReporter = progressReporter.GetNew("Net Converter"), CancellationToken = token, InputNet = welsatroPetriNet, VariableValues = parameters};
                netConverterAlgorithm.Execute();
                var model = netConverterAlgorithm.OutputNet;
                // Free parameters are removed before the rate provider is built, which is what
                // leaves them symbolic. For example, with values {lambda=0.1, mu=2} and free {mu},
                // the provider gets only lambda.
                var transitionRates = new SymbolicTransitionRateProvider(model, Common.Precision.Context, parameters.Where(kv => !freeParameters.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value));

                // Builds one CTL disjunction of deadlock states and every failure mode. Modes
                // ["a","b"] give "!EX(true)|(a)|(b)".
                string failures = "!EX(true)" + string.Join("", failureModes.Select((s) => "|(" + s + ")"));
                progressReporter.ReportMessage(ReportMessageLevel.Debug, "Failures: {0}", failures);
                progressReporter.ReportMessage(ReportMessageLevel.Debug,"");

                //generate mdd
                var stateSpaceAlgorithm = new SymbolicStateSpaceExplorationAlgorithm {PetriNet = welsatroPetriNet, Partitions = model.Places.Select<IPlace, string[]>(i => new string[] {i.Id}).ToArray(), ProgressReporter = progressReporter.GetNew("Symbolic State Space"), CancellationToken = token};
                stateSpaceAlgorithm.Execute();

                var mddConverterAlgo = new MddConverterAlgorithm {PetriToolMdd = stateSpaceAlgorithm.Mdd, ProgressReporter = progressReporter.GetNew("MDD Converter"), CancellationToken = token};
                mddConverterAlgo.Execute();

                mddGraph = mddConverterAlgo.ConvertedMdd;
                // The root of all reachable states. EvaluateCtl and the safe-set subtraction both
                // depend on it.
                wholeStateSpaceRoot = mddConverterAlgo.ConvertedRoot;

                // The converter is reused by the CTL evaluator, so its reporter is swapped for a
                // NullProgressReporter before it is handed over.
                mddConverterAlgo.ProgressReporter = new NullProgressReporter("MDD Converter");
                this.evaluateAlgorithm = new EvaluateCtlExpressionAlgorithm {ProgressReporter = progressReporter.GetNew("CTL"), TargetMddGraph = mddGraph, MddConverterAlgorithm = mddConverterAlgo, PetriNet = welsatroPetriNet, PetriToolKmGroups = stateSpaceAlgorithm.KmGroups, PetriToolStateSpaceMdd = stateSpaceAlgorithm.Mdd, CancellationToken = token};
                // The evaluator must be assigned on the previous line before EvaluateCtl runs,
                // because EvaluateCtl executes it.
                unsafeRoot = EvaluateCtl(failures);
                // Safe states are the reachable states that are not unsafe, and only these become
                // rows of the linear system.
                safeRoot = mddGraph.TopMddLevel.Minus(wholeStateSpaceRoot, unsafeRoot);
                // One root per failure mode, in the same order as failureModes. The fault loop
                // indexes this array by the same i.
                ctlRoots = failureModes.Select(EvaluateCtl).ToArray();

                //build mtta vector
                var safeConverter = new LexicographicIndexMapEddBuilder {MddToConvert = mddGraph, RootToConvert = safeRoot, ProgressReporter = progressReporter.GetNew("EDD Converter"), CancellationToken = token};
                safeConverter.Execute();

                var generatorAlgo = new EddSymbolicGeneratorMatrixComposerAlgorithm
                {
                    ProgressReporter = progressReporter.GetNew("Symbolic Sparse Generator"),
                    CancellationToken = token,
                    Constants = ConstantProvider.HighPrecision,
                    TransitionRateProvider = transitionRates,
                    StateSpace = safeConverter.StateSpace,
                    LocalStateTransitions = stateSpaceAlgorithm.LocalStateTransitions
                };
                generatorAlgo.Execute();

                // The constraint is the unsafe set, so Q[i] is the composed rate from safe state i
                // into unsafe states.
                var qComposerAlgorithm = new SymbolicAbsorptionRateVectorComposer { ProgressReporter = progressReporter.GetNew("Diagonal composer"), CancellationToken = token, Constants = ConstantProvider.HighPrecision, StateSpace = safeConverter.StateSpace, LocalStateTransitions = stateSpaceAlgorithm.LocalStateTransitions, TransitionRateProvider = transitionRates, ConstraintMddGraph = mddGraph, ConstraintMddRoot = unsafeRoot };
                qComposerAlgorithm.Execute();

                var Q = qComposerAlgorithm.AbsorptionRateVector;
                var A = generatorAlgo.GeneratorMatrix;
                // Subtracts each state's absorption rate from its diagonal entry, so A also
                // accounts for leaving the safe set.
                for (int i = 0; i < A.Rows; i++)
                {
                    A[i, i] -= Q[i];
                }

                // Folds constant subexpressions under the shared precision context. Its inputs are
                // the policy-gated matrix entries, the LU steps and the final results.
                Func<Expression, Expression> reduce = exp => EvaluateHighPrecisionConstantExpressionsVisitor.ReduceHighPrecisionExpression(exp, Common.Precision.Context);
                // Policies are compared by enum order, so each reduction applies to every policy
                // ordered at or above its threshold.
                if (policy >= SymbolicEvaluationPolicy.ReduceDiagonalExpressions)
                {
                    for (int i = 0; i < A.Rows; i++)
                    {
                        A[i,i] = reduce(A[i,i]);
                    }
                }

                if (policy >= SymbolicEvaluationPolicy.ReduceAllExpressions)
                {
                    for (int i = 0; i < A.Rows; i++)
                    {
                        // The diagonal is skipped here and left to the diagonal block above.
                        for (int j = 0; j < i; j++)
                        {
                            A[i, j] = reduce(A[i, j]);
                        }
                        for (int j = i + 1; j < A.Columns; j++)
                        {
                            A[i, j] = reduce(A[i, j]);
                        }
                    }
                }

                // The solver writes its solution back into this array, and later steps read the
                // solution from initialGuess after Execute.
                var initialGuess = Vectors.NewArray(A.Rows, ConstantValue.Create(EFloat.Zero));
                initialGuess[0] = ConstantProvider.HighPrecision.One();
                // The right-hand side is the unit vector at index 0, so the state with index 0 is
                // treated as the starting state.
                var mttaSolver = new SymbolicLuLinearEquationSolver { ProgressReporter = progressReporter.GetNew("LU Solver"), CancellationToken = token, RankDeficient = false, Matrix = A, Reduce = reduce, Constants = ConstantProvider.HighPrecision, InitialGuess = initialGuess, RightVector = Vectors.IdentityOfExpression(A.Rows, 0, ConstantValue.Create(EFloat.One), ConstantValue.Create(EFloat.Zero)), LuDecompositionAlgorithm = new SymbolicLuDecompositionAlgorithm {ProgressReporter = progressReporter.GetNew("LU Decomposition"), CancellationToken = token, Reduce = reduce, Constants = ConstantProvider.HighPrecision, EvaluationPolicy = policy} };
                mttaSolver.Execute();

                // A single array is handed to the fault composer for every mode and read after
                // each Execute.
                var targetVector = Vectors.NewArray(A.Rows, ConstantValue.Create(EFloat.Zero));

                //build MTFF
                var faultComposerAlgorithm = new SymbolicAbsorptionRateVectorComposer { ProgressReporter = progressReporter.GetNew("Fault mode composer"), CancellationToken = token, Constants = ConstantProvider.HighPrecision, StateSpace = safeConverter.StateSpace, LocalStateTransitions = stateSpaceAlgorithm.LocalStateTransitions, TransitionRateProvider = transitionRates, ConstraintMddGraph = mddGraph };

                // MTFF is the negated sum of the solution. For example, if A is the 1×1 matrix
                // [-2], the solution is -0.5, so MTFF = 0.5.
                this.MTFF = ConstantProvider.HighPrecision.Zero();
                for (int i = 0; i < initialGuess.Length; i++)
                {
                    this.MTFF += initialGuess[i];
                }
                this.MTFF = -this.MTFF;

                if (policy >= SymbolicEvaluationPolicy.ExtraReductions)
                {
                    this.MTFF = reduce(this.MTFF);
                }

                this.FailureProbabilities = new Expression[failureModes.Count];
                for (int i = 0; i < failureModes.Count; i++)
                {
                    progressReporter.ReportMessage(ReportMessageLevel.Debug,"Calculating fault mode {0} probability...", failureModes[i]);
                    progressReporter.ReportMessage(ReportMessageLevel.Debug, "");
                    // Restricts the composer to the states of failure mode i, so targetVector
                    // holds the rates from each safe state into that mode.
                    faultComposerAlgorithm.ConstraintMddRoot = ctlRoots[i];
                    faultComposerAlgorithm.TargetVector = targetVector;
                    faultComposerAlgorithm.Execute();

                    var faultProbability = ConstantProvider.HighPrecision.Zero();
                    // Weights each state's rate into the mode by its solution entry. Continuing
                    // the 1×1 example with a rate of 2 into one mode, the sum is -0.5·2 = -1, so p
                    // = 1.
                    for (int j = 0; j < initialGuess.Length; j++)
                    {
                        faultProbability += initialGuess[j] * targetVector[j];
                    }
                    this.FailureProbabilities[i] = -faultProbability;
                }

                if (policy >= SymbolicEvaluationPolicy.ExtraReductions)
                {
                    for (int i = 0; i < this.FailureProbabilities.Length; i++)
                    {
                        this.FailureProbabilities[i] = reduce(this.FailureProbabilities[i]);
                    }
                }
                

                // The MTFF result comes first, followed by one entry per failure mode in the order
                // of failureModes.
                AnalysisResults = new List<IAnalysisResult>();
                AnalysisResults.Add(new AnalysisResultOfMtff<Expression>("MTFF", MTFF, MTFF.ToString()));
                for (int i = 0; i < failureModes.Count; i++)
                {
                    AnalysisResults.Add(new AnalysisResultOfMtff<Expression>(failureModes[i], FailureProbabilities[i], FailureProbabilities[i].ToString()) { FailureMode = failureModes[i], IsFailureProbability = true });
                }

                progressReporter.ReportMessage(ReportMessageLevel.Debug,"");
                progressReporter.ReportMessage(ReportMessageLevel.Debug,"MTFF = {0}", MTFF);
                for (int i = 0; i < failureModes.Count; i++)
                {
                    progressReporter.ReportMessage(ReportMessageLevel.Debug, "");
                    progressReporter.ReportMessage(ReportMessageLevel.Debug,"Fault mode {0}", failureModes[i]);
                    progressReporter.ReportMessage(ReportMessageLevel.Debug,"\tp = {0}", FailureProbabilities[i]);
                }

                progressReporter.ReportMessage(ReportMessageLevel.Debug,"");
                // The completion time is reported before the stopwatch stops, and the elapsed time
                // is then read again for CompletionTimeInMilliseconds.
                progressReporter.ReportCompletion(stopwatch.ElapsedMilliseconds);
                stopwatch.Stop();
                this.CompletionTimeInMilliseconds = stopwatch.ElapsedMilliseconds;
                IsSuccessful = true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation raised by any step through the token ends up here. IsSuccessful
                // becomes false, and any result properties already assigned keep their values.
                progressReporter.ReportCancellation(stopwatch.ElapsedMilliseconds);
                stopwatch.Stop();
                IsSuccessful = false;
                ErrorMessage = "CANCELED";
            }
            catch (Exception ex)
            {
                // Every other exception is reported at error level, and its message is kept as
                // ErrorMessage.
                progressReporter.ReportMessage(ReportMessageLevel.Error, ex.Message);
                progressReporter.ReportFailure(stopwatch.ElapsedMilliseconds);
                stopwatch.Stop();
                IsSuccessful = false;
                ErrorMessage = ex.Message;
            }
            // Runs after both the success path and either catch, so IsRunning returns to false
            // unless a catch block itself throws.
            IsRunning = false;
        }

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

        public Expression MTFF { get; private set; }
        /// <summary>
        /// Aligned by index with failureModes, and each entry is the negated weighted sum computed
        /// for that mode.
        /// </summary>
        public Expression[] FailureProbabilities { get; private set; }
        public bool IsSuccessful
        {
            get;
            private set;
        }

        public string ErrorMessage
        {
            get;
            private set;
        }

        public long CompletionTimeInMilliseconds
        {
            get;
            private set;
        }

        public IWorkflowObserver WorkflowObserver
        {
            get;
            set;
        }

        public List<IAnalysisResult> AnalysisResults
        {
            get;
            private set;
        }

        /// <summary>
        /// Sets the expression on the shared evaluator and executes it, then intersects the result
        /// with the reachable states. The returned root therefore never includes unreachable
        /// states.
        /// </summary>
        private DDNode<MDDEdge> EvaluateCtl(string ctl)
        {
            this.evaluateAlgorithm.CtlExpression = ctl;
            evaluateAlgorithm.Execute();
            return mddGraph.TopMddLevel.Intersect(evaluateAlgorithm.CtlResultMddRoot, wholeStateSpaceRoot);
        }
    }
}
