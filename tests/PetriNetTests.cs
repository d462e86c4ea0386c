/*
 * Checks a five-marking spare-unit net against hand-worked results: its text form after loading,
 * saving and converting, its reachable states, its generator Q, CTL state sets and state rewards.
 * The nested Analysis class repeats the workflow's chain once per test. Build loads and converts
 * the net, then BuildExplicit or BuildSymbolic explores the states, composes the generator and
 * fills Markings by state index. StatesWhere and Reward then reuse the stored pieces. The global
 * OperationContext.Default is cleared before exploration and set to Sequential before composition,
 * so the order of these calls matters. Run gives each algorithm a null reporter and an uncancelled
 * token before it executes, and Describe flattens a net into comparable text lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.MacroStates;
using WELSATRO.Analysis.PetriNet.Pnml;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.PetriNet.StateSpace;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using Xunit;
using static System.FormattableString;

namespace WELSATRO.Analysis.Tests
{
    /// <summary>
    /// 002 PetriNet on models/SpareUnit.pnml (places Working, Spare, Failed), chained as
    /// AnalysisWorkflow.Run does. With the Stressed set (lambda=0.02, mu=1, sigma=10) the rates are
    /// fail 0.02, commonCause 0.1*lambda = 0.002, switchover 10 (only while Working is empty),
    /// repair 1. The five markings A=(1,1,0) B=(0,1,1) C=(1,0,1) D=(0,2,0) E=(0,0,2) fire:
    ///     A -fail-> B, A -commonCause-> E, B -switchover-> C, B -repair-> D,
    ///     C -fail-> E, C -repair-> A, D -switchover-> A, E -repair-> B
    /// so, in the order A..E,
    ///         | -0.022   0.02   0       0      0.002 |
    ///         |  0     -11     10       1      0     |
    ///     Q = |  1       0     -1.02    0      0.02  |
    ///         | 10       0      0     -10      0     |
    ///         |  0       1      0       0     -1     |
    /// </summary>
    public class PetriNetTests
    {
        /// <summary>
        /// The path is relative to the test's working directory. Every test and every
        /// Analysis.Build reloads the net from this file.
        /// </summary>
        private const string Model = "models/SpareUnit.pnml";

        /// <summary>
        /// The hand-worked markings A..E, written as "Working,Spare,Failed" in the same format
        /// MarkingOf returns. Their positions give the row and column order of Generator and of the
        /// reward probabilities.
        /// </summary>
        private static readonly string[] Markings = { "1,1,0", "0,1,1", "1,0,1", "0,2,0", "0,0,2" };

        /// <summary>
        /// Q from the class comment, in the order A..E. Each row sums to zero; for example, row A
        /// gives -0.022 + 0.02 + 0.002 = 0.
        /// </summary>
        private static readonly double[,] Generator =
        {
            { -0.022, 0.02, 0, 0, 0.002 }, { 0, -11, 10, 1, 0 }, { 1, 0, -1.02, 0, 0.02 }, { 10, 0, 0, -10, 0 }, { 0, 1, 0, 0, -1 }
        };

        /// <summary>
        /// Compares the whole Describe output as an ordered list, so any change in the order of
        /// places, transitions, arcs, rewards, parameters or sets makes this test fail.
        /// </summary>
        [Fact]
        public void LoaderReadsTheSpareUnit()
        {
            // The last arc field is the inhibitor flag. Only pWorking to tSwitchover carries it,
            // and that is why switchover fires only while Working is empty.
            Assert.Equal(new[]
            {
                "place pWorking Working 1", "place pSpare Spare 1", "place pFailed Failed 0",
                "transition tFail fail lambda", "transition tCommonCause commonCause 0.1*lambda",
                "transition tSwitchover switchover sigma", "transition tRepair repair mu",
                "arc pWorking tFail 1 False", "arc tFail pFailed 1 False", "arc pWorking tCommonCause 1 False",
                "arc pSpare tCommonCause 1 False", "arc tCommonCause pFailed 2 False", "arc pSpare tSwitchover 1 False",
                "arc tSwitchover pWorking 1 False", "arc pWorking tSwitchover 1 True", "arc pFailed tRepair 1 False",
                "arc tRepair pSpare 1 False",
                "reward Availability ctl[] place[pWorking*1] impulse[]", "reward Repairs ctl[] place[] impulse[tRepair*1]",
                "reward BothFailed ctl[Failed>1:1] place[] impulse[]", "complex Unavailability 1-inst(Availability)",
                "parameter lambda 0.01", "parameter mu 1", "parameter sigma 10",
                "set Nominal lambda=0.01 mu=1 sigma=10", "set Stressed lambda=0.02 mu=1 sigma=10", "current Stressed",
            }, Describe(PetriNetHelper.LoadPetriNetFromFile(Model)));
        }

        /// <summary>
        /// A save and reload must give the same Describe lines. Saving into a directory that does
        /// not exist must give a message instead of null.
        /// </summary>
        [Fact]
        public void SavedNetReadsBackTheSame()
        {
            PetriNetBase.PetriNet net = PetriNetHelper.LoadPetriNetFromFile(Model);
            // A Guid in the file name keeps concurrent runs from sharing one file.
            string path = Path.Combine(Path.GetTempPath(), "SpareUnit-" + Guid.NewGuid().ToString("N") + ".pnml");
            try
            {
                // A null result is what this test takes as success.
                Assert.Null(PetriNetHelper.SavePetriNetToPNML(net, path));
                Assert.Equal(Describe(net), Describe(PetriNetHelper.LoadPetriNetFromFile(path)));
                // This directory is never created, so the save must return text. The assertion
                // only needs "Missing", which the directory name itself contains.
                Assert.Contains("Missing", PetriNetHelper.SavePetriNetToPNML(net, Path.Combine(Path.GetTempPath(), "Missing-" + Guid.NewGuid().ToString("N"), "SpareUnit.pnml")));
            }
            finally
            {
                // The delete runs in finally, so the file is removed even when an assertion fails.
                File.Delete(path);
            }
        }

        /// <summary>
        /// Rates at lambda=0.02, mu=1, sigma=10 and their derivatives; d(0.1*lambda)/dlambda = 0.1.
        /// The arcs keep weight 2 and the inhibitor flag, also when converted back, and a 1-partition
        /// has one place per part.
        /// </summary>
        [Fact]
        public void ConverterEvaluatesRatesAndDerivatives()
        {
            PetriNetBase.PetriNet net = PetriNetHelper.LoadPetriNetFromFile(Model);
            // The rates are evaluated with the current set, which is Stressed after loading. With
            // a 1-partition, each place becomes its own part.
            PetriToolNetConverterAlgorithm converter = Convert(net, net.AssembleKPartition(1));
            IPetriNet converted = converter.OutputNet;

            // Transitions come in the order fail, commonCause, switchover, repair. Their rates are
            // lambda = 0.02, 0.1*0.02 = 0.002, sigma = 10 and mu = 1.
            Assert.Equal(new[] { 0.02, 0.002, 10, 1 }, converted.Transitions.Select(t => t.RateOrWeight), new Close(1e-15));
            // SensitivityParameterRates holds each transition's rate derivative by parameter. Only
            // fail and commonCause depend on lambda, with 1 and 0.1.
            Assert.Equal(new[] { 1, 0.1, 0, 0 }, converted.Transitions.Select(t => t.SensitivityParameterRates["lambda"]), new Close(1e-15));
            Assert.Equal(new[] { 0, 0, 1.0, 0 }, converted.Transitions.Select(t => t.SensitivityParameterRates["sigma"]), new Close(1e-15));
            Assert.Equal(new[] { 0, 0, 0, 1.0 }, converted.Transitions.Select(t => t.SensitivityParameterRates["mu"]), new Close(1e-15));
            // Given a parameter name, TransitionRateProvider yields the derivatives by transition
            // index instead of the rates, so it must match the lambda column above.
            var derivative = new TransitionRateProvider(converted, "lambda");
            Assert.Equal(new[] { 1, 0.1, 0, 0 }, Enumerable.Range(0, 4).Select(t => derivative[t]), new Close(1e-15));

            // The initial marking is A = (1,1,0).
            Assert.Equal(new[] { 1, 1, 0 }, converted.Places.Select(p => p.InitialMarking));
            // commonCause, at index 1, has a single output arc of weight 2 into pFailed.
            Assert.Equal(2, converted.Transitions[1].OutgoingArcs.Single().Weight);
            // Switchover, at index 2, has pWorking as its one inhibitor input and pSpare as its
            // one normal input.
            Assert.Equal(new[] { "pWorking" }, converted.Transitions[2].IncomingArcs.Where(a => a.IsInhibitor).Select(a => a.Source.Id));
            Assert.Equal(new[] { "pSpare" }, converted.Transitions[2].IncomingArcs.Where(a => !a.IsInhibitor).Select(a => a.Source.Id));
            // Each of the three partitions holds exactly one place, in place order.
            Assert.Equal(new[] { "pWorking", "pSpare", "pFailed" }, Enumerable.Range(0, 3).Select(i => converter.OutputPartitions[i].Single().Id));
            // Converts the net back, reusing the partitions from the forward conversion.
            PetriNetBase.PetriNet back = Run(new WelsatroNetConverterAlgorithm { InputNet = converted, InputPartitions = converter.OutputPartitions }).OutputNet;
            // Both sides are sorted, so only the endpoints, weights and inhibitor flags of the
            // arcs must survive the round trip, not their order.
            Assert.Equal(Describe(net).Where(l => l.StartsWith("arc ")).OrderBy(l => l), Describe(back).Where(l => l.StartsWith("arc ")).OrderBy(l => l));
        }

        [Fact]
        public void ExplicitAndSymbolicStateSpacesHoldTheSameStates()
        {
            // Disposing the provider at the end of the block releases every buffer the generators
            // and vectors took from it.
            using (IBufferProvider buffers = new DisposingBufferProviderFactory().Make())
            {
                // The generator type is irrelevant here; Sparse is used only to complete the
                // build.
                Analysis explicitSpace = Analysis.Build(false, "Sparse", buffers);
                Analysis symbolicSpace = Analysis.Build(true, "Sparse", buffers);

                Assert.Equal(5, explicitSpace.NumberOfStates);
                Assert.Equal(5, symbolicSpace.NumberOfStates);
                // Both sides are sorted because the explicit and symbolic builds number the five
                // states differently.
                Assert.Equal(Markings.OrderBy(m => m), explicitSpace.Markings.OrderBy(m => m));
                Assert.Equal(Markings.OrderBy(m => m), symbolicSpace.Markings.OrderBy(m => m));
            }
        }

        /// <summary>
        /// Each composer's generator, read row by row through x Q and put in the order A..E by the
        /// markings of its state space, is Q above; Q 1 = 0 in the composer's own matrix.
        /// </summary>
        [Theory]
        [InlineData(false, "Dense")]
        [InlineData(false, "Sparse")]
        [InlineData(false, "BlockKronecker")]
        [InlineData(true, "Sparse")]
        [InlineData(true, "BlockKronecker")]
        public void ComposerGivesTheHandWorkedGenerator(bool symbolic, string generator)
        {
            // Runs for each state-space and composer pair. The symbolic build has no Dense
            // variant.
            using (IBufferProvider buffers = new DisposingBufferProviderFactory().Make())
            {
                Analysis analysis = Analysis.Build(symbolic, generator, buffers);
                IMatrix<double> q = analysis.Generator;
                Assert.Equal(5, q.Rows);
                Assert.Equal(5, q.Columns);

                // order[i] is the composer's state index of hand-worked marking i. For example, if
                // A is state 3, then order[0] = 3.
                int[] order = Markings.Select(m => Array.IndexOf(analysis.Markings, m)).ToArray();
                for (int i = 0; i < 5; i++)
                {
                    // Builds the unit row vector for state order[i] in a buffer that is compatible
                    // with q.
                    IVector<double> unit = Vectors.Set(buffers.GetLeftCompatibleVector(q), Vectors.Identity(5, order[i]));
                    // Multiplying from the left, e Q, gives the row of Q that belongs to that
                    // state.
                    double[] row = q.MultiplyFromLeft(unit, buffers.GetLeftCompatibleVector(q)).ToArray();
                    // Reads the row's columns through order as well, so both the row and the
                    // column order become A..E before the comparison with Generator.
                    Assert.Equal(Enumerable.Range(0, 5).Select(j => Generator[i, j]), order.Select(j => row[j]), new Close(1e-12));
                }

                // A vector of five ones. Q 1 gives the row sums.
                IVector<double> ones = Vectors.Set(buffers.GetLeftCompatibleVector(q), Vectors.Constant(5, 1.0));
                // Each diagonal entry is minus the row's outflow, so every row sum must be zero to
                // 12 decimals.
                Assert.All(q.MultiplyFromRight(ones, buffers.GetLeftCompatibleVector(q)), sum => Assert.Equal(0, sum, 12));
            }
        }

        /// <summary>
        /// One EvaluateCtlExpressionAlgorithm reused for several formulas, as the reward cache
        /// does. EX Failed=2: A (commonCause) and C (fail). E[Working=0 U Spare=2]: D, and B, E
        /// through Working-empty paths to D. EG Working=0: empty, no cycle or deadlock keeps
        /// Working empty.
        /// </summary>
        [Fact]
        public void CtlStateSetsHoldTheRightStates()
        {
            using (IBufferProvider buffers = new DisposingBufferProviderFactory().Make())
            {
                // Only BuildSymbolic creates ctl, so StatesWhere works only on a symbolic build.
                Analysis analysis = Analysis.Build(true, "Sparse", buffers);

                // E = (0,0,2) is the only marking with two tokens in Failed.
                Assert.Equal(new[] { "0,0,2" }, analysis.StatesWhere("Failed>1"));
                Assert.Equal(new[] { "1,0,1", "1,1,0" }, analysis.StatesWhere("EX Failed=2"));
                // D has Spare=2. B reaches D by repair with Working empty, and E reaches B by
                // repair. A and C fail the condition because Working=1 there.
                Assert.Equal(new[] { "0,0,2", "0,1,1", "0,2,0" }, analysis.StatesWhere("E[Working=0 U Spare=2]"));
                // D's only successor is A, where Working=1, and B never returns to E. No path
                // therefore stays in Working=0 for ever.
                Assert.Empty(analysis.StatesWhere("EG Working=0"));
            }
        }

        /// <summary>
        /// With p(A..E) = (0.5, 0.2, 0.16, 0.1, 0.04): Availability = p(A)+p(C) = 0.66, Repairs =
        /// mu (p(B)+p(C)+p(E)) = 0.4, BothFailed = p(E) = 0.04 (CTL, symbolic only).
        /// </summary>
        [Theory]
        [InlineData(false, "Sparse")]
        [InlineData(false, "BlockKronecker")]
        [InlineData(true, "Sparse")]
        [InlineData(true, "BlockKronecker")]
        public void RewardCalculationGivesTheHandWorkedRewards(bool symbolic, string generator)
        {
            // The probabilities in the order A..E; they sum to 1.
            double[] byMarking = { 0.5, 0.2, 0.16, 0.1, 0.04 };
            using (IBufferProvider buffers = new DisposingBufferProviderFactory().Make())
            {
                Analysis analysis = Analysis.Build(symbolic, generator, buffers);
                // Moves each probability to its marking's state index in this build.
                IVector<double> p = Vectors.NewFromDoubleArray(analysis.Markings.Select(m => byMarking[Array.IndexOf(Markings, m)]).ToArray());

                // The place reward is pWorking*1. Working=1 holds in A and C, so 0.5 + 0.16 =
                // 0.66.
                Assert.Equal(0.66, analysis.Reward("Availability", p), 12);
                // The impulse reward is tRepair*1 at rate mu = 1, and repair is enabled where
                // Failed>0, in B, C and E: 0.2 + 0.16 + 0.04 = 0.4.
                Assert.Equal(0.4, analysis.Reward("Repairs", p), 12);
                if (symbolic)
                {
                    // The CTL reward Failed>1:1 holds only in E, so the result is p(E) = 0.04.
                    Assert.Equal(0.04, analysis.Reward("BothFailed", p), 12);
                }
                else
                {
                    // The explicit calculation is expected to throw for a CTL-based reward.
                    Assert.Throws<InvalidOperationException>(() => analysis.Reward("BothFailed", p));
                }
            }
        }

        /// <summary>
        /// Passes the current set's values as VariableValues. The partitions are null when no
        /// partition is wanted.
        /// </summary>
        private static PetriToolNetConverterAlgorithm Convert(PetriNetBase.PetriNet net, string[][] partitions)
        {
            // Run returns the same instance, so callers read the outputs straight from the result.
            return Run(new PetriToolNetConverterAlgorithm { InputNet = net, VariableValues = net.CurrentSensitivityConfiguration.GetValues(), InputPartitions = partitions });
        }

        /// <summary>Executes as AnalysisWorkflow.ExecuteAlgorithm does, with a null reporter.</summary>
        private static T Run<T>(T algorithm) where T : AbstractAlgorithm
        {
            // The reporter and the token are set before Execute, which is the order the algorithm
            // needs.
            algorithm.ProgressReporter = new NullProgressReporter(typeof(T).Name);
            algorithm.CancellationToken = CancellationToken.None;
            algorithm.Execute();
            return algorithm;
        }

        /// <summary>
        /// Flattens the net into one line per element, grouped in a fixed order. Equality of the
        /// lists therefore checks both content and order.
        /// </summary>
        private static List<string> Describe(PetriNetBase.PetriNet net)
        {
            var lines = new List<string>();
            // Invariant formatting keeps the numbers culture-independent, so "0.1" in the expected
            // lines does not depend on the machine's locale.
            lines.AddRange(net.GetPlaces().Select(p => Invariant($"place {p.Id} {p.Name} {p.InitialTokenCount}")));
            lines.AddRange(net.GetTransitions().Select(t => $"transition {t.Id} {t.Name} {t.Distrib.RateLinearCombination}"));
            lines.AddRange(net.GetNonVisualEdges().Select(e => Invariant($"arc {e.RealSource.Id} {e.RealTarget.Id} {e.Weight} {e.Inhibitor}")));
            // A reward line lists its CTL pairs as expression:reward, followed by its place and
            // impulse terms as id*scale.
            lines.AddRange(net.StateRewardConfigurationCollection.Select(r => $"reward {r.ConfigurationName} "
                + $"ctl[{string.Join(",", r.CtlBasedRewards.Select(c => c.CtlExpression + ":" + c.RewardExpression))}] "
                + $"place[{string.Join(",", r.PlaceRateRewards.Select(e => Invariant($"{e.ElementId}*{e.ScaleFactor}")))}] "
                + $"impulse[{string.Join(",", r.TransitionImpulseRewards.Select(e => Invariant($"{e.ElementId}*{e.ScaleFactor}")))}]"));
            lines.AddRange(net.ComplexRewardConfigurationCollection.Select(r => $"complex {r.ConfigurationName} {r.RewardExpression}"));
            lines.AddRange(net.SensitivityNetParameterCollection.Select(p => Invariant($"parameter {p.Name} {p.DefaultValue}")));
            lines.AddRange(net.SensitivityConfigurationCollection.Select(c => $"set {c.Name} "
                + string.Join(" ", c.ParameterValues.Select(v => Invariant($"{v.ParameterName}={v.ParameterValue}")))));
            // Without a current set, the line is "current " with nothing after it.
            lines.Add("current " + net.CurrentSensitivityConfiguration?.Name);
            return lines;
        }

        /// <summary>
        /// The chain of AnalysisWorkflow.Run for one state space and generator type: conversion,
        /// exploration (operation configuration cleared), generator (sequential configuration, as
        /// SetOperationConfiguration installs it) and reward calculators. BlockKronecker runs on a
        /// partition of one place per part, the others without partitions.
        /// </summary>
        private sealed class Analysis
        {
            /// <summary>
            /// The loaded net, used by symbolic exploration, CTL evaluation and reward
            /// configurations.
            /// </summary>
            private PetriNetBase.PetriNet net;
            /// <summary>
            /// The converted net, used by explicit exploration, the generator rates and MarkingOf's
            /// place count.
            /// </summary>
            private IPetriNet petriNet;
            /// <summary>
            /// The values taken from the converter; the symbolic CTL reward cache needs them.
            /// </summary>
            private Dictionary<string, double> variableValues;
            private ITransitionRateProvider<double> rates;
            private INamedElements placeInfo, transitionInfo;
            /// <summary>
            /// One local marking per component, mapping a local state index to token counts for
            /// that component's places.
            /// </summary>
            private ILocalMarking[] localMarkings;
            private StateSpaceExplorationAlgorithm explicitStateSpace;
            private IExplicitStateSpaceIterator explicitIterator;
            private SymbolicStateSpaceExplorationAlgorithm symbolicStateSpaceAlgorithm;
            private ISymbolicStateSpace symbolicStateSpace;
            private EvaluateCtlExpressionAlgorithm ctl;

            /// <summary>
            /// Set by Build and never changed afterwards.
            /// </summary>
            public IMatrix<double> Generator { get; private set; }

            /// <summary>
            /// A long, because the symbolic count comes from the MDD root's SolutionCount.
            /// </summary>
            public long NumberOfStates { get; private set; }

            /// <summary>The marking "Working,Spare,Failed" of each state index.</summary>
            public string[] Markings { get; } = new string[5];

            public static Analysis Build(bool symbolic, string generator, IBufferProvider buffers)
            {
                // Clears the global operation configuration so that exploration runs unconfigured.
                OperationContext.Default.Configure(null);
                var analysis = new Analysis { net = PetriNetHelper.LoadPetriNetFromFile(Model) };
                // Only BlockKronecker gets partitions, one place per part. Sparse and Dense run
                // unpartitioned.
                string[][] partitions = generator == "BlockKronecker" ? analysis.net.AssembleKPartition(1) : null;
                PetriToolNetConverterAlgorithm converter = Convert(analysis.net, partitions);
                analysis.petriNet = converter.OutputNet;
                // Read after Run, because the converter sets these values.
                analysis.variableValues = converter.VariableValues;
                // Both maps are built from the converted net's ids, so their indices follow the
                // converted order.
                analysis.placeInfo = new NamedElementsDictionary(analysis.petriNet.Places.Select(p => p.Id).ToArray());
                analysis.transitionInfo = new NamedElementsDictionary(analysis.petriNet.Transitions.Select(t => t.Id).ToArray());
                // Without a parameter name, this provider gives the transition rates themselves.
                analysis.rates = new TransitionRateProvider(analysis.petriNet);
                if (symbolic)
                {
                    analysis.BuildSymbolic(generator, partitions, buffers);
                }
                else
                {
                    // The explicit path takes the converter's Partitions<IPlace>; the symbolic
                    // path takes the string ids.
                    analysis.BuildExplicit(generator, converter.OutputPartitions, buffers);
                }
                return analysis;
            }

            private void BuildExplicit(string generator, Partitions<IPlace> partitions, IBufferProvider buffers)
            {
                // Explores the converted net; with partitions it also builds component state
                // spaces.
                explicitStateSpace = Run(new StateSpaceExplorationAlgorithm { PetriNet = petriNet, PlacePartitions = partitions });
                StateSpaceGraph model = explicitStateSpace.ModelStateSpace;
                NumberOfStates = model.NumberOfStates;
                // Without partitions, one local marking covers the whole model; otherwise there is
                // one per component state space.
                localMarkings = partitions == null
                    ? new ILocalMarking[] { new ExplicitLocalMarking(model) }
                    : explicitStateSpace.ComponentStateSpaces.Select(css => (ILocalMarking)new ExplicitLocalMarking(css)).ToArray();
                // The sequential configuration is installed after exploration and before
                // composition, as the workflow does.
                OperationContext.Default.Configure(OperationConfigurations.Sequential());
                if (generator == "BlockKronecker")
                {
                    // Groups the states into macro states from the component state spaces;
                    // block-Kronecker composition needs this.
                    var macro = Run(new MacroStateSearchAlgorithm { ModelStateSpace = model, ComponentStateSpaces = explicitStateSpace.ComponentStateSpaces });
                    // This iterator numbers states through the macro-state mapping, so state
                    // indices follow the block layout.
                    explicitIterator = new MicroMacroExplicitStateSpaceIterator(macro.ComponentMacroMappings, macro.MacroStateSpaceIndexer, macro.MacroStateSpaceReachability);
                    Generator = Run(new BlockKroneckerGeneratorMatrixComposerAlgorithm
                    {
                        TransitionRateProvider = rates, ModelStateSpace = model, ComponentStateSpaces = explicitStateSpace.ComponentStateSpaces,
                        ComponentMacroMappings = macro.ComponentMacroMappings, MacroStateSpaceIndexer = macro.MacroStateSpaceIndexer,
                        MacroStateSpaceReachability = macro.MacroStateSpaceReachability, OutputBufferProvider = buffers
                    }).GeneratorMatrix;
                }
                else
                {
                    // Only "Dense" asks for a dense matrix; "Sparse" gets the same composer with a
                    // sparse one.
                    Generator = Run(new ExplicitGeneratorMatrixComposerAlgorithm
                    {
                        TransitionRateProvider = rates, ModelStateSpace = model, CreateDenseMatrix = generator == "Dense", OutputBufferProvider = buffers
                    }).GeneratorMatrix;
                    explicitIterator = new SimpleExplicitStateSpaceIterator(model);
                }
                // Fills Markings by state index, reading each component's local state from
                // StateIndices.
                while (explicitIterator.MoveNext())
                {
                    Markings[explicitIterator.CurrentState] = MarkingOf(c => explicitIterator.StateIndices[c]);
                }
            }

            private void BuildSymbolic(string generator, string[][] partitions, IBufferProvider buffers)
            {
                // Explores the loaded net rather than the converted one, using the string-id
                // partitions.
                symbolicStateSpaceAlgorithm = Run(new SymbolicStateSpaceExplorationAlgorithm { PetriNet = net, Partitions = partitions });
                // The number of markings reachable in the MDD.
                NumberOfStates = symbolicStateSpaceAlgorithm.Mdd.Root.SolutionCount;
                // Group indices run from 1 to GroupCount-1, so index 0 is never turned into a
                // local marking.
                localMarkings = Enumerable.Range(1, symbolicStateSpaceAlgorithm.KmGroups.GroupCount - 1)
                    .Select(ind => (ILocalMarking)new KmGroupLocalMarking(symbolicStateSpaceAlgorithm.KmGroups.GetGroup(ind), placeInfo)).ToArray();
                OperationContext.Default.Configure(OperationConfigurations.Sequential());
                // Converts the explored MDD; both branches and the CTL setup reuse its output.
                var toZetaMdd = Run(new MddConverterAlgorithm { PetriToolMdd = symbolicStateSpaceAlgorithm.Mdd });
                // Sparse indexes every reachable state lexicographically. The other branch indexes
                // macro states and keeps the local macro states for the micro level.
                if (generator == "Sparse")
                {
                    var toEdd = Run(new LexicographicIndexMapEddBuilder { MddToConvert = toZetaMdd.ConvertedMdd, RootToConvert = toZetaMdd.ConvertedRoot });
                    symbolicStateSpace = toEdd.StateSpace;
                    Generator = Run(new EddSparseGeneratorMatrixComposerAlgorithm
                    {
                        TransitionRateProvider = rates, StateSpace = toEdd.StateSpace, OutputBufferProvider = buffers,
                        LocalStateTransitions = symbolicStateSpaceAlgorithm.LocalStateTransitions
                    }).GeneratorMatrix;
                }
                else
                {
                    var finder = Run(new MddMacroStateFinder { MddGraph = toZetaMdd.ConvertedMdd, MicroMddRoot = toZetaMdd.ConvertedRoot });
                    var toEdd = Run(new LexicographicIndexMapEddBuilder { MddToConvert = finder.MddGraph, RootToConvert = finder.MacroMddRoot });
                    symbolicStateSpace = new MacroMicroSymbolicStateSpace(toEdd.StateSpace, finder.LocalMacroStates);
                    Generator = Run(new EddBlockKroneckerGeneratorMatrixComposerAlgorithm
                    {
                        TransitionRateProvider = rates, OutputBufferProvider = buffers, MacroStateSpace = toEdd.StateSpace,
                        LocalStateTransitions = symbolicStateSpaceAlgorithm.LocalStateTransitions, LocalMacroStates = finder.LocalMacroStates
                    }).GeneratorMatrix;
                }
                // Only configured here. StatesWhere and the reward cache set a formula or run it
                // later, and both share this instance.
                ctl = new EvaluateCtlExpressionAlgorithm
                {
                    PetriToolKmGroups = symbolicStateSpaceAlgorithm.KmGroups, PetriToolStateSpaceMdd = symbolicStateSpaceAlgorithm.Mdd,
                    TargetMddGraph = toZetaMdd.ConvertedMdd, PetriNet = net, ProgressReporter = new NullProgressReporter("Evaluate CTL"),
                    MddConverterAlgorithm = new MddConverterAlgorithm { PetriToolMdd = symbolicStateSpaceAlgorithm.Mdd, ProgressReporter = new NullProgressReporter("MDD Converter") }
                };
                // The unrestricted iterator visits every state, and CurrentValue is that state's
                // index.
                ISymbolicStateSpaceIterator iterator = symbolicStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.Unrestricted());
                while (iterator.MoveNext())
                {
                    Markings[iterator.CurrentValue] = MarkingOf(c => iterator.Indices[c]);
                }
            }

            /// <summary>The sorted markings of the states that satisfy the formula.</summary>
            public string[] StatesWhere(string formula)
            {
                // Overwrites the previous formula on the shared instance, then runs it again.
                ctl.CtlExpression = formula;
                Run(ctl);
                // Visits only the states inside the result MDD.
                ISymbolicStateSpaceIterator iterator = symbolicStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.MddConstrained(ctl.CtlResultMdd, ctl.CtlResultMddRoot));
                var states = new List<string>();
                while (iterator.MoveNext())
                {
                    states.Add(MarkingOf(c => iterator.Indices[c]));
                }
                // Sorting makes the result independent of iteration order.
                return states.OrderBy(m => m).ToArray();
            }

            /// <summary>CalculateStateRewards for one configuration of the net, without derivatives.</summary>
            public double Reward(string name, IVector<double> probabilities)
            {
                // Maps the net's reward collection anew on each call, so calls do not share
                // configuration objects.
                List<StateBasedRewardConfiguration> configurations = PetriNetHelper.MapStateRewards(net.StateRewardConfigurationCollection);
                // Single throws if the name is absent or appears twice.
                StateBasedRewardConfiguration configuration = configurations.Single(c => c.ConfigurationName == name);
                // An empty map means the calculation uses no parameter derivatives.
                var noDerivates = new Dictionary<string, ITransitionRateProvider<double>>();
                // A null symbolicStateSpace marks an explicit build.
                if (symbolicStateSpace == null)
                {
                    // The transitions come from the component state spaces, or from the model
                    // state space alone when there are no partitions.
                    return Run(new ExplicitRewardCalculationAlgorithm
                    {
                        IncidenceMatrix = explicitStateSpace.IncidenceMatrix, StateSpaceIterator = explicitIterator, LocalMarkings = localMarkings,
                        PlaceIdAndIndexMapping = placeInfo, TransitionIdAndIndexMapping = transitionInfo, TransitionRateProvider = rates,
                        DerivateTransitionRateProviders = noDerivates, InputVector = probabilities, RewardConfiguration = configuration,
                        StateTransitions = new ExplicitLocalStateTransitions(explicitStateSpace.ComponentStateSpaces ?? new[] { explicitStateSpace.ModelStateSpace })
                    }).Reward;
                }

                // Builds the CTL MDDs and expressions for every configuration with the shared ctl,
                // and the reward calculation then reads them from its Cache.
                var cache = Run(new CreateStateCtlMddsAndExpressionsAlgorithm
                {
                    LocalMarkings = localMarkings, PetriNet = petriNet, VariableValues = variableValues, EvaluateCtlExpressionAlgorithm = ctl,
                    StateBasedRewardConfigurations = configurations, SensitivitiesForRewards = new Dictionary<string, HashSet<string>>()
                });
                return Run(new StateRewardCalculationFromSymbolicStateSpaceAlgorithm
                {
                    TransitionRateProvider = rates, DerivateTransitionRateProviders = noDerivates, TransitionIdAndIndexMapping = transitionInfo, Cache = cache.Cache,
                    SymbolicStateSpace = symbolicStateSpace, LocalStateTransitions = symbolicStateSpaceAlgorithm.LocalStateTransitions,
                    InputVector = probabilities, RewardConfiguration = configuration
                }).Reward;
            }

            /// <summary>
            /// Each component writes the token counts of its own places at its local state; places
            /// no component covers stay 0. With one place per part, three components each write one
            /// place.
            /// </summary>
            private string MarkingOf(Func<int, long> localState)
            {
                var marking = new int[petriNet.Places.Count];
                for (int component = 0; component < localMarkings.Length; component++)
                {
                    foreach (int place in localMarkings[component].Places)
                    {
                        marking[place] = localMarkings[component].GetMarking((int)localState(component), place);
                    }
                }
                return string.Join(",", marking);
            }
        }
    }
}
