using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.PetriNet.Pnml;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.SimpleWorkflowRunner;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.API;
using Xunit;

namespace WELSATRO.Analysis.Tests
{
    /// <summary>
    /// The reward jobs through RewardWorkflow, joined as example/Program.cs joins them.
    ///
    /// RepairableUnit (Up -lambda-> Down -mu-> Up, lambda = 0.1, mu = 1, Availability = P(Up)):
    ///     steady state     mu/(lambda+mu)                                          = 0.90909090909…
    ///     d/d lambda       -mu/(lambda+mu)^2                                       = -0.82644628099…
    ///     at t = 3 from Up mu/(lambda+mu) + lambda/(lambda+mu) e^-3.3              = 0.9124439243…
    ///     over [0, 3]      3 mu/(lambda+mu) + lambda/(lambda+mu)^2 (1 - e^-3.3)    = 2.8068691597…
    ///
    /// SpareUnit under its current parameter set Stressed (lambda = 0.02, mu = 1, sigma = 10), markings
    /// (Working, Spare, Failed) A = (1,1,0), B = (0,1,1), C = (1,0,1), D = (0,2,0), E = (0,0,2):
    ///     A -fail lambda-> B, A -commonCause 0.1 lambda-> E, B -switchover sigma-> C, B -repair mu-> D,
    ///     C -fail lambda-> E, C -repair mu-> A, D -switchover sigma-> A, E -repair mu-> B
    /// (switchover is inhibited while Working is marked). Balance of D, C, A and E in units of pi_B:
    ///     pi_D = mu/sigma = 1/10, pi_C = sigma/(lambda+mu) = 500/51,
    ///     pi_A = (mu pi_C + sigma pi_D)/(1.1 lambda) = 275500/561,
    ///     pi_E = (0.1 lambda pi_A + lambda pi_C)/mu = 661/561;
    /// over the common denominator 5610 the weights are 2755000, 5610, 55000, 561, 6610, sum 2822781, so
    ///     Availability = pi_A + pi_C = 2810000/2822781, Unavailability = 1 - Availability = 12781/2822781.
    /// </summary>
    public class RewardJobTests : IDisposable
    {
        private const string Model = "models/RepairableUnit.pnml";
        private const string SharedStep = "SharedStep.pnml";
        private const double Availability = 1 / 1.1;
        private readonly string folder = Directory.CreateTempSubdirectory("rewards").FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The example's "rewards" command: configuration from the CSV, options for it, Check, then
        /// the file overload.
        /// </summary>
        private static WorkflowResult Rewards(string model, string configurationFile, string[] rewards, params string[] sensitivities)
        {
            var configuration = WorkflowUtils.LoadConfigurationFromCSV(configurationFile);
            var options = Options(configuration, rewards, sensitivities);
            configuration.Check(options);
            return new RewardWorkflow().CalculateRewards(model, options, configuration, loggingMethod: LoggingMethod.None);
        }

        private static List<RewardOptions> Options(IAnalysisConfiguration configuration, string[] rewards, params string[] sensitivities)
        {
            return rewards.Select(r => new RewardOptions
            {
                ConfigurationName = r,
                Instantaneous = true,
                Accumulated = configuration.AnalysisType == AnalysisType.Transient,
                SensitivityVariables = new HashSet<string>(sensitivities)
            }).ToList();
        }

        private static double Value(WorkflowResult result, string name)
        {
            Assert.Null(result.ErrorMessage);
            return ((AnalysisResult<double>)result.AnalysisResults.Single(r => r.ResultName == name)).ResultValue;
        }

        [Theory]
        [InlineData("models/explicit-steady.csv")]
        [InlineData("models/symbolic-kronecker-steady.csv")]
        public void SteadyStateAvailability(string configuration)
        {
            Assert.Equal(Availability, Value(Rewards(Model, configuration, new[] { "Availability" }), "Availability_inst"), 1e-9);
        }

        /// <summary>
        /// The block Kronecker generator of the explicit state space, with one place a part as the
        /// example hands it in, where a shared step moves one part to another macro state and
        /// another part inside its macro state (SharedStep.pnml works out the values).
        /// </summary>
        [Fact]
        public void SteadyStateOfASharedStepWithABlockKroneckerGenerator()
        {
            var configuration = WorkflowUtils.LoadConfigurationFromCSV("models/explicit-kronecker-steady.csv");
            configuration.Partitions = PetriNetHelper.LoadPetriNetFromFile(SharedStep).AssembleKPartition(1);
            var options = Options(configuration, new[] { "ZMarked", "XMarked" });
            configuration.Check(options);
            var result = new RewardWorkflow().CalculateRewards(SharedStep, options, configuration, loggingMethod: LoggingMethod.None);

            Assert.Equal(503.0 / 1179, Value(result, "ZMarked_inst"), 1e-9);
            Assert.Equal(21.0 / 131, Value(result, "XMarked_inst"), 1e-9);
        }

        [Fact]
        public void TransientAndAccumulatedAvailabilityAtTimeThree()
        {
            var result = Rewards(Model, "models/explicit-transient.csv", new[] { "Availability" });

            Assert.Equal(0.9124439243, Value(result, "Availability_inst"), 1e-9);
            Assert.Equal(2.8068691597, Value(result, "Availability_acc"), 1e-9);
        }

        /// <summary>
        /// The complex reward needs its state reward in the same run; the Stressed parameter set,
        /// not the defaults (lambda = 0.01), must be used.
        /// </summary>
        [Fact]
        public void ComplexUnavailabilityOfTheSpareUnit()
        {
            var result = Rewards("models/SpareUnit.pnml", "models/explicit-steady.csv", new[] { "Availability", "Unavailability" });

            Assert.Equal(2810000.0 / 2822781, Value(result, "Availability_inst"), 1e-9);
            Assert.Equal(12781.0 / 2822781, Value(result, "Unavailability"), 1e-9);
        }

        [Theory]
        [InlineData("models/explicit-steady.csv")]
        [InlineData("models/explicit-steady-fd.csv")]
        public void SensitivityOfAvailabilityToLambda(string configuration)
        {
            var result = Rewards(Model, configuration, new[] { "Availability" }, "lambda");

            Assert.Equal(-1 / 1.21, Value(result, "Availability_sens_lambda"), 1e-6);
        }

        /// <summary>
        /// A staged run gives no results, only what it reached: 2 states; Q = [-0.1 0.1; 1 -1] (state 0
        /// is the initial marking Up); pi = (1, 0.1)/1.1.
        /// </summary>
        [Theory]
        [InlineData(WorkflowTermination.AfterStateSpace)]
        [InlineData(WorkflowTermination.AfterGeneratorComposing)]
        [InlineData(WorkflowTermination.AfterAnalysis)]
        public void StagedRunStopsWhereAsked(WorkflowTermination termination)
        {
            var net = PetriNetHelper.LoadPetriNetFromFile(Model);
            var configuration = WorkflowUtils.LoadConfigurationFromCSV("models/explicit-steady.csv");
            configuration.WorkflowTermination = termination;
            var factory = new AnalysisWorkflowFactory(net, configuration, PetriNetHelper.MapStateRewards(net.StateRewardConfigurationCollection),
                new List<StateBasedRewardConfiguration>(), new List<EventBasedRewardConfiguration>(), new List<EventBasedRewardConfiguration>(),
                new List<RewardBasedRewardConfiguration>(), new Dictionary<string, HashSet<string>>());
            var workflow = (AnalysisWorkflow)factory.MakeWorkflow(new NullProgressReporter("Analysis"));

            workflow.Run(CancellationToken.None, false);

            Assert.True(workflow.IsSuccessful, workflow.ErrorMessage);
            Assert.Null(workflow.AnalysisResults);
            Assert.Equal(2, workflow.NumberOfStates);
            Assert.Equal(termination == WorkflowTermination.AfterStateSpace, workflow.GeneratorMatrix == null);
            Assert.Equal(termination == WorkflowTermination.AfterAnalysis, workflow.ProbabilityVector != null);
            if (workflow.GeneratorMatrix != null)
            {
                var q = workflow.GeneratorMatrix;
                Assert.Equal(new[] { -0.1, 0.1, 1, -1 }, new[] { q[0, 0], q[0, 1], q[1, 0], q[1, 1] }, new Close(1e-15));
            }
            if (workflow.ProbabilityVector != null)
            {
                Assert.Equal(new[] { Availability, 0.1 / 1.1 }, new[] { workflow.ProbabilityVector[0], workflow.ProbabilityVector[1] }, new Close(1e-9));
            }
        }

        /// <summary>
        /// The logging file overload: only File writes &lt;model&gt;.log next to the model, with the
        /// run's trace and, for a benchmark, the observer's "Benchmark:" lines.
        /// </summary>
        [Theory]
        [InlineData(LoggingMethod.None, false)]
        [InlineData(LoggingMethod.Console, false)]
        [InlineData(LoggingMethod.File, true)]
        public void FileOverloadLogsAsAsked(LoggingMethod logging, bool benchmark)
        {
            string model = Path.Combine(folder, "RepairableUnit.pnml");
            File.Copy(Model, model);
            var configuration = WorkflowUtils.LoadConfigurationFromCSV("models/explicit-steady.csv");

            var result = new RewardWorkflow().CalculateRewards(model, Options(configuration, new[] { "Availability" }), configuration, 0, logging, ReportMessageLevel.Info, benchmark);

            Assert.Equal(Availability, Value(result, "Availability_inst"), 1e-9);
            string log = Path.Combine(folder, "RepairableUnit.log");
            Assert.Equal(logging == LoggingMethod.File, File.Exists(log));
            if (logging == LoggingMethod.File)
            {
                string text = File.ReadAllText(log);
                Assert.Contains("Results for reward 'Availability'", text);
                Assert.Contains("Benchmark: ", text);
            }
        }

        [Fact]
        public void TextOverloadReadsThePnmlContent()
        {
            var configuration = WorkflowUtils.LoadConfigurationFromCSV("models/explicit-steady.csv");

            var result = new RewardWorkflow().CalculateRewards(File.ReadAllText(Model), "RepairableUnit", Options(configuration, new[] { "Availability" }), configuration);

            Assert.Equal(Availability, Value(result, "Availability_inst"), 1e-9);
        }

        /// <summary>
        /// One harmless mistake per entry, each answered with a result, not an exception: a reward
        /// name the net lacks (net overload: no results), a model file that doesn't exist (reporter
        /// file overload), text that is no PNML (text overload), a configuration Check refuses
        /// (logging file overload, which the example also guards with its own Check).
        /// </summary>
        [Fact]
        public void MistakesComeBackInTheResult()
        {
            var workflow = new RewardWorkflow();
            var steady = WorkflowUtils.LoadConfigurationFromCSV("models/explicit-steady.csv");

            var unknown = workflow.CalculateRewards(PetriNetHelper.LoadPetriNetFromFile(Model), Options(steady, new[] { "Reliability" }), steady, 0, new NullProgressReporter("Analysis"));
            Assert.Null(unknown.AnalysisResults);
            Assert.Null(unknown.ErrorMessage);

            var missing = workflow.CalculateRewards(Path.Combine(folder, "Missing.pnml"), Options(steady, new[] { "Availability" }), steady, progressReporter: new NullProgressReporter("Analysis"));
            Assert.Null(missing.AnalysisResults);
            Assert.Contains("Missing.pnml", missing.ErrorMessage);

            var garbled = workflow.CalculateRewards("no PNML", "Garbled", Options(steady, new[] { "Availability" }), steady);
            Assert.Null(garbled.AnalysisResults);
            Assert.NotNull(garbled.ErrorMessage);

            var accumulated = new List<RewardOptions> { new RewardOptions { ConfigurationName = "Availability", Instantaneous = true, Accumulated = true } };
            var refused = workflow.CalculateRewards(Model, accumulated, steady, loggingMethod: LoggingMethod.None);
            Assert.Null(refused.AnalysisResults);
            Assert.Equal("Transient analysis needed to calculate accumulated rewards.", refused.ErrorMessage);
        }
    }
}
