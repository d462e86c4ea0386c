/*
 * Turns reward definitions into pairs of a state set, encoded as an MDD, and a compiled reward
 * function of the marking, for later reward evaluation. The state variant turns each CTL-based
 * reward and each place-rate reward into one pair per reward in a list. The event variant builds a
 * source MDD and a target MDD once per configuration, then gives each selected transition its own
 * compiled function. Both variants run the shared CTL evaluator by setting its expression,
 * executing it and reading its result before the next run overwrites it. When sensitivities are
 * given for a configuration, each pair also gets one compiled partial derivative per listed
 * variable.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Arithmetic.FunctionExtensions;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers.Compiler;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using Func = System.Func<int[], double[], double>;

namespace WELSATRO.Analysis.PetriNet.Rewards
{
    /// <summary>
    /// Builds, for every state-based reward configuration, the list of MDD and lambda pairs stored
    /// under the configuration name in Cache; CtlExpression on the dependency is set here, so it
    /// must not be supplied from outside.
    /// </summary>
    public class CreateStateCtlMddsAndExpressionsAlgorithm : AbstractAlgorithm
    {
        [Input]
        public List<StateBasedRewardConfiguration> StateBasedRewardConfigurations { get; set; }

        [Input]
        public IPetriNet PetriNet { get; set; }

        [Input]
        public ILocalMarking[] LocalMarkings { get; set; }

        [Input]
        public Dictionary<string, double> VariableValues { get; set; }

        [Input]
        [Optional]
        public Dictionary<string, HashSet<string>> SensitivitiesForRewards { get; set; }

        [Dependency]
        [ProvidedInputs("CtlExpression")]
        public EvaluateCtlExpressionAlgorithm EvaluateCtlExpressionAlgorithm { get; set; }


        [Output]
        public StateMddAndExpressionCache Cache { get; private set; }


        /// <summary>
        /// Differentiates the expression with respect to one sensitivity variable, folds constants
        /// using VariableValues, and compiles the result. The compiled lambda and the manager it
        /// was compiled with are returned together, so a caller always gets a function with the
        /// parameter source that matches it.
        /// </summary>
        private LambdaAndUpdater GetLambdaAndUpdater(Expression baseExpression, string variable)
        {
            Expression exprForDerivate = DerivateExpressionVisitor.Derivate(baseExpression, variable);
            exprForDerivate = EvaluateConstantExpressionsVisitor.ReduceExpression(new Dictionary<string, int>(), VariableValues, exprForDerivate, EvaluateConstantExpressionsVisitor.DefaultFunctionEvaluators);
            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Derivate reward expression: {0}",
                                           exprForDerivate);

            // Each compiled lambda gets its own manager instance, which is kept beside it as the
            // ParameterUpdater.
            MarkingExpressionManager markingExpressionManager = new MarkingExpressionManager(LocalMarkings, PetriNet.Places);
            Func lambda = DotNetExpressionCompiler.CompileToLambda(
                exprForDerivate,
                markingExpressionManager);

            return new LambdaAndUpdater()
            {
                LambdaFunction = lambda,
                ParameterUpdater = markingExpressionManager,
            };
        }


        /// <summary>
        /// The parser setup is built once per run and reused for every expression, so place names
        /// and sensitivity variable names are known as identifiers in every reward expression.
        /// </summary>
        protected override void DoExecute()
        {
            // initialize MDD cache
            Cache = new StateMddAndExpressionCache();

            // extend default function builders with the settings needed for petri nets
            var functionBuilders = new IFunctionBuilder[ArithmeticParser.DefaultFunctionBuilders.Length + 1];
            // Copies the defaults into a larger array instead of changing the shared default
            // array, then fills the spare last slot with the Petri-net-specific rate functions.
            ArithmeticParser.DefaultFunctionBuilders.CopyTo(functionBuilders, 0);
            functionBuilders[ArithmeticParser.DefaultFunctionBuilders.Length] =
                new IndependentTransitionRateArithmeticExtensions(PetriNet, VariableValues.Keys, true);

            // Place names and the keys of VariableValues are the only variable names registered
            // here.
            var variableBuilders = new IVariableBuilder[]
                {
                    new SimpleVariableBuilder("Places", new HashSet<string>(PetriNet.Places.Select(p => p.Name))),
                    new SimpleVariableBuilder("Sensitivity", VariableValues.Keys),
                };

            // for each reward configuration:
            //  transform Ctl expressions to MDDs (identifiers are supposed to be place identifiers)
            //  these expressions represent the places where the reward is applied only, so enabled transitions from
            //   them are not included (if needed, a tautology can be used in CTL, eg.: 1>0 or "*",
            //   if this reward is applied to each state)
            //  store MDDs in a data structure, where resolving is simple: reward config name---->mdd to expression map
            //  for each pair in the map: MDD-lambda
            foreach (var configuration in StateBasedRewardConfigurations)
            {
                // Cancellation is checked once per configuration and once per reward, so a long
                // list can be stopped between MDD evaluations.
                CancellationToken.ThrowIfCancellationRequested();
                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating MDDs and lambdas for reward configuration '{0}'",
                                               configuration.ConfigurationName);

                // The list is registered in Cache before it is filled; entries added later are
                // seen through the same reference.
                var rewardConfigurationCache = new List<MddAndExpressionPair>(configuration.CtlBasedRewards.Count);
                Cache[configuration.ConfigurationName] = rewardConfigurationCache;
                // Copying into a new list keeps the AddRange below from changing
                // configuration.CtlBasedRewards itself.
                List<CtlBasedReward> allCtlBasedRewards = new List<CtlBasedReward>(configuration.CtlBasedRewards);
                // Each place-rate reward becomes a CTL reward that applies while the place is
                // marked and pays scale times the token count. For example, ScaleFactor 2.5 on
                // place P1 gives the CTL "P1>0" and the reward "2.5*P1". Invariant culture keeps
                // the decimal point as '.', whatever the machine's culture. Single throws if no
                // place, or more than one, has the ElementId.
                allCtlBasedRewards.AddRange(configuration.PlaceRateRewards
                                                         .Select(prr =>
                                                                 new CtlBasedReward()
                                                                 {
                                                                     CtlExpression = PetriNet.Places.Single(p => p.Id == prr.ElementId).Name + ">0",
                                                                     RewardExpression = prr.ScaleFactor
                                                                                        .ToString(System.Globalization.CultureInfo.InvariantCulture) + "*" +
                                                                                                   PetriNet.Places.Single(p => p.Id == prr.ElementId).Name,
                                                                 }));

                // Place-rate rewards come after the explicit CTL rewards, so list positions in the
                // cache follow that order.
                foreach (var rewardDefinition in allCtlBasedRewards)
                {
                    // The evaluator is shared state: the expression must be set before Execute,
                    // and its result must be read before the next Execute replaces it.
                    CancellationToken.ThrowIfCancellationRequested();
                    EvaluateCtlExpressionAlgorithm.CtlExpression = rewardDefinition.CtlExpression;
                    EvaluateCtlExpressionAlgorithm.Execute();

                    ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Compiling lambda from expression '{0}'", rewardDefinition.RewardExpression);
                    // The unreduced parse tree is kept as prototypeFunction because the
                    // derivatives below are taken from it, while the reduced copy is compiled for
                    // the basic reward.
                    Expression prototypeFunction = ArithmeticParser.Parse(rewardDefinition.RewardExpression, functionBuilders, variableBuilders);
                    Expression function = EvaluateConstantExpressionsVisitor.ReduceExpression(new Dictionary<string, int>(), VariableValues, prototypeFunction, EvaluateConstantExpressionsVisitor.DefaultFunctionEvaluators);
                    ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Evaluated expression: {0}", function);

                    MarkingExpressionManager markingExpressionManager = new MarkingExpressionManager(LocalMarkings, PetriNet.Places);
                    Func lambda = DotNetExpressionCompiler.CompileToLambda(
                        function,
                        markingExpressionManager);

                    // CtlResultMdd and CtlResultMddRoot are read here, still before the evaluator
                    // runs again for the next reward.
                    MddAndExpressionPair mddLambdaPair = new MddAndExpressionPair()
                        {
                            MddGraph = EvaluateCtlExpressionAlgorithm.CtlResultMdd,
                            MddRoot = EvaluateCtlExpressionAlgorithm.CtlResultMddRoot,
                            BasicFunction = new LambdaAndUpdater()
                            {
                                LambdaFunction = lambda,
                                ParameterUpdater = markingExpressionManager,
                            },
                        };
                    rewardConfigurationCache.Add(mddLambdaPair);

                    ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Creating expressions for derivate rewards...");

                    // Derivatives are made only when sensitivities are given and the configuration
                    // name is listed. Otherwise FunctionsForDerivates stays empty.
                    if (SensitivitiesForRewards != null && SensitivitiesForRewards.ContainsKey(configuration.ConfigurationName))
                    {
                        // Variables come from a HashSet, so each one is added to
                        // FunctionsForDerivates once, and Add does not meet a duplicate key.
                        foreach (var variable in SensitivitiesForRewards[configuration.ConfigurationName])
                        {
                            // The unreduced prototype is passed, so the variable is still a symbol
                            // when differentiated. Constant folding with VariableValues happens
                            // after differentiation, inside GetLambdaAndUpdater.
                            LambdaAndUpdater lambdaAndUpdater = GetLambdaAndUpdater(prototypeFunction, variable);
                            mddLambdaPair.FunctionsForDerivates.Add(variable, lambdaAndUpdater);
                        }
                    }

                }
            }
        }
    }


    /// <summary>
    /// Builds, for every event-based reward configuration, a map from each selected transition id
    /// to its source and target MDDs and compiled reward functions, stored in Cache under the
    /// configuration name.
    /// </summary>
    public class CreateEventCtlMddsAndExpressionsAlgorithm : AbstractAlgorithm
    {
        [Input]
        public List<EventBasedRewardConfiguration> EventBasedRewardConfigurations { get; set; }

        [Input]
        public IPetriNet PetriNet { get; set; }

        [Input]
        public ILocalMarking[] LocalMarkings { get; set; }

        [Input]
        public Dictionary<string, double> VariableValues { get; set; }

        [Input]
        [Optional]
        public Dictionary<string, HashSet<string>> SensitivitiesForRewards { get; set; }

        [Dependency]
        [ProvidedInputs("CtlExpression")]
        public EvaluateCtlExpressionAlgorithm EvaluateCtlExpressionAlgorithm { get; set; }


        [Output]
        public EventMddAndExpressionCache Cache { get; private set; }


        /// <summary>
        /// Differentiates by one variable, folds constants with VariableValues and compiles the
        /// result, returning the lambda with the manager it was compiled against.
        /// </summary>
        private LambdaAndUpdater GetLambdaAndUpdater(Expression baseExpression, string variable)
        {
            Expression exprForDerivate = DerivateExpressionVisitor.Derivate(baseExpression, variable);
            exprForDerivate = EvaluateConstantExpressionsVisitor.ReduceExpression(new Dictionary<string, int>(), VariableValues, exprForDerivate, EvaluateConstantExpressionsVisitor.DefaultFunctionEvaluators);
            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Derivate reward expression: {0}",
                                           exprForDerivate);

            MarkingExpressionManager markingExpressionManager = new MarkingExpressionManager(LocalMarkings, PetriNet.Places);
            Func lambda = DotNetExpressionCompiler.CompileToLambda(
                exprForDerivate,
                markingExpressionManager);

            return new LambdaAndUpdater()
            {
                LambdaFunction = lambda,
                ParameterUpdater = markingExpressionManager,
            };
        }

        /// <summary>
        /// Uses the same parser setup as the state-based variant: default functions plus
        /// transition-rate functions, with place names and sensitivity variable names as
        /// identifiers.
        /// </summary>
        protected override void DoExecute()
        {
            // initialize MDD cache
            Cache = new EventMddAndExpressionCache();

            // extend default function builders with the settings needed for petri nets
            var functionBuilders = new IFunctionBuilder[ArithmeticParser.DefaultFunctionBuilders.Length + 1];
            ArithmeticParser.DefaultFunctionBuilders.CopyTo(functionBuilders, 0);
            functionBuilders[ArithmeticParser.DefaultFunctionBuilders.Length] =
                new IndependentTransitionRateArithmeticExtensions(PetriNet, VariableValues.Keys, true);

            var variableBuilders = new IVariableBuilder[]
                {
                    new SimpleVariableBuilder("Places", new HashSet<string>(PetriNet.Places.Select(p => p.Name))),
                    new SimpleVariableBuilder("Sensitivity", VariableValues.Keys),
                };

            // for each event-based-reward configuration and transition:
            //  transform Ctl predicates to MDDs (identifiers are supposed to be place identifiers)
            //  these predicates represent the places where the reward is applied only, so enabled transitions from
            //   them are not included (if needed, a tautology can be used in CTL, eg.: 1>0 or "*",
            //   if this reward is applied to each state)
            //  store MDDs in a data structure, where resolving is simple: reward config name---->transition->(MDD,expression) map
            //  for each pair in the map: MDD-lambda
            //  storing it in a data structure, where resolving is simple: configuration name ---> transition ---> MDD, Lambda, derivations
            foreach (var configuration in EventBasedRewardConfigurations)
            {
                // Cancellation is checked once per configuration only. The per-transition work
                // below has no check of its own.
                CancellationToken.ThrowIfCancellationRequested();
                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating MDDs and lambdas for reward configuration '{0}'",
                                               configuration.ConfigurationName);
                // Registering in the event cache throws InvalidOperationException if two
                // configurations share a ConfigurationName.
                var rewardConfigurationCache = new Dictionary<string, EventMddAndExpressionPair>();
                Cache[configuration.ConfigurationName] = rewardConfigurationCache;


                // The source set holds states that satisfy the source predicate and have a
                // successor satisfying the target. For example, source "P1>0" and target "P2>0"
                // give "(P1>0) & EX(P2>0)". The parentheses keep operators inside either predicate
                // from binding across the conjunction.
                string sourceAndTargetCtl = "(" + configuration.CtlSource + ") & EX(" + configuration.CtlTarget + ")";
                EvaluateCtlExpressionAlgorithm.CtlExpression = sourceAndTargetCtl;
                EvaluateCtlExpressionAlgorithm.Execute();
                // The result is copied out now, because the next Execute, for the target, replaces
                // the evaluator's output.
                MDDGraph sourceExprMddGraph = EvaluateCtlExpressionAlgorithm.CtlResultMdd;
                DDNode<MDDEdge> sourceExprMddRoot = EvaluateCtlExpressionAlgorithm.CtlResultMddRoot;

                EvaluateCtlExpressionAlgorithm.CtlExpression = configuration.CtlTarget;
                EvaluateCtlExpressionAlgorithm.Execute();
                MDDGraph targetExprMddGraph = EvaluateCtlExpressionAlgorithm.CtlResultMdd;
                DDNode<MDDEdge> targetExprMddRoot = EvaluateCtlExpressionAlgorithm.CtlResultMddRoot;


                // Both MDDs are computed once per configuration and shared by reference among all
                // of its transitions.
                foreach (var transitionId in configuration.SelectedTransitionIds)
                {
                    // Single throws if a selected id matches no transition, or more than one.
                    var transition = PetriNet.Transitions.Single(t => t.Id == transitionId);

                    var mddLambdaPair = new EventMddAndExpressionPair()
                        {
                            SourceMddGraph = sourceExprMddGraph,
                            SourceMddRoot = sourceExprMddRoot,
                            TargetMddGraph = targetExprMddGraph,
                            TargetMddRoot = targetExprMddRoot,
                        };
                    // The pair is put in the map before BasicFunction is set; later assignments
                    // still reach the stored object because it is a reference.
                    rewardConfigurationCache.Add(transitionId, mddLambdaPair);

                    // The configuration's function string is parsed again for each transition, so
                    // each transition gets its own expression tree.
                    Expression expr = ArithmeticParser.Parse(configuration.Function, functionBuilders, variableBuilders);
                    // The basic reward is the transition's RateOrWeight times the configured
                    // function. For example, RateOrWeight 3 and function "2*P1" give 3*(2*P1),
                    // which reduction can fold to a single product with P1.
                    Expression multiplied = new Multiply(ConstantValue.Create(transition.RateOrWeight), expr);

                    // the whole expression: expr_prototype * transition.RateOrWeight
                    Expression result = EvaluateConstantExpressionsVisitor.ReduceExpression(new Dictionary<string, int>(), VariableValues, multiplied, EvaluateConstantExpressionsVisitor.DefaultFunctionEvaluators);
                    // For derivatives, the parsed RateFunction takes the place of the constant
                    // RateOrWeight, so a rate that depends on a sensitivity variable adds its own
                    // term to the derivative. This tree is left unreduced until
                    // GetLambdaAndUpdater differentiates it.
                    Expression wholeExpression =
                        new Multiply(ArithmeticParser.Parse(transition.RateFunction, functionBuilders, variableBuilders),
                                     expr);
                    ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Evaluated expression: {0}", result);
                    ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Whole expression: {0}", wholeExpression);

                    MarkingExpressionManager markingExpressionManager = new MarkingExpressionManager(LocalMarkings, PetriNet.Places);
                    Func lambda = DotNetExpressionCompiler.CompileToLambda(
                        result,
                        markingExpressionManager);


                    mddLambdaPair.BasicFunction = new LambdaAndUpdater()
                        {
                            LambdaFunction = lambda,
                            ParameterUpdater = markingExpressionManager,
                        };

                    // Same rule as in the state variant: derivatives are made only for
                    // configurations listed in SensitivitiesForRewards; otherwise
                    // FunctionsForDerivates stays empty.
                    if (SensitivitiesForRewards != null && SensitivitiesForRewards.ContainsKey(configuration.ConfigurationName))
                    {
                        foreach (var variable in SensitivitiesForRewards[configuration.ConfigurationName])
                        {
                            LambdaAndUpdater lambdaAndUpdater = GetLambdaAndUpdater(wholeExpression, variable);
                            mddLambdaPair.FunctionsForDerivates.Add(variable, lambdaAndUpdater);
                        }
                    }
                }
            }
        }
    }


    /// <summary>
    /// Pairs a CTL predicate choosing the states where a reward applies with the arithmetic
    /// expression, over place names, that gives the reward's value.
    /// </summary>
    public class CtlBasedReward
    {
        public string CtlExpression { get; set; }
        public string RewardExpression { get; set; }
    }

    public class EventBasedRewardConfiguration : RewardConfigurationBase
    {
        /// <summary>
        /// SelectedTransitionIds starts empty, so a new configuration has no transitions and
        /// creates no cache entries until ids are added.
        /// </summary>
        public EventBasedRewardConfiguration(string configurationName) : base(configurationName)
        {
            SelectedTransitionIds = new HashSet<string>();
        }


        public string CtlSource { get; set; }
        public string CtlTarget { get; set; }
        public string Function { get; set; }
        /// <summary>
        /// Each id must match exactly one transition of the net, or processing throws.
        /// </summary>
        public HashSet<string> SelectedTransitionIds { get; set; }
    }

    /// <summary>
    /// Holds everything for one transition of an event reward: the source-state MDD, the
    /// target-state MDD, the compiled basic function and the compiled derivatives by variable name.
    /// </summary>
    public class EventMddAndExpressionPair
    {
        public EventMddAndExpressionPair()
        {
            // Created empty here and settable only inside the class, so callers can always add to
            // it without a null check.
            FunctionsForDerivates = new Dictionary<string, LambdaAndUpdater>();
        }

        /// <summary>
        /// Together with SourceMddRoot, this encodes the states that satisfy the source predicate
        /// and have a successor satisfying the target predicate.
        /// </summary>
        public MDDGraph SourceMddGraph { get; set; }

        public DDNode<MDDEdge> SourceMddRoot { get; set; }


        /// <summary>
        /// Together with TargetMddRoot, this encodes the states that satisfy the target predicate
        /// alone.
        /// </summary>
        public MDDGraph TargetMddGraph { get; set; }

        public DDNode<MDDEdge> TargetMddRoot { get; set; }

        /// <summary>
        /// Compiled RateOrWeight times the configured function, with sensitivity values folded in.
        /// </summary>
        public LambdaAndUpdater BasicFunction { get; set; }
        public Dictionary<string, LambdaAndUpdater> FunctionsForDerivates { get; private set; }
    }

    /// <summary>
    /// Maps a configuration name to its per-transition entries. A name can be set only once and
    /// never to null.
    /// </summary>
    public class EventMddAndExpressionCache
    {
        private readonly Dictionary<string, Dictionary<string, EventMddAndExpressionPair>> cache = new Dictionary<string, Dictionary<string, EventMddAndExpressionPair>>();


        public Dictionary<string, EventMddAndExpressionPair> this[string configurationName]
        {
            get
            {
                // An unknown name gives null rather than throwing, so readers must check the
                // result.
                if (!cache.ContainsKey(configurationName))
                {
                    return null;
                }

                return cache[configurationName];
            }
            set
            {
                // A null value and a second assignment to the same name both throw
                // InvalidOperationException, so an existing entry can never be replaced.
                if (value == null || cache.ContainsKey(configurationName))
                {
                    throw new InvalidOperationException();
                }

                cache[configurationName] = value;
            }
        }
    }
}
