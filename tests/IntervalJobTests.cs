using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using PetriNetBase.Sensitivity;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.PetriNet.Pnml;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.PetriNet.SymbolicComputation;
using WELSATRO.Analysis.SimpleWorkflowRunner;
using WELSATRO.Analysis.SimpleWorkflowRunner.API;
using WELSATRO.Analysis.SimpleWorkflowRunner.VariableIntervals;
using Xunit;

namespace WELSATRO.Analysis.Tests
{
    /// <summary>
    /// The interval sweeps, joined as the example's interval and symbolic-interval
    /// commands join them. RepairableUnit's availability is mu/(lambda+mu); the net is given a current
    /// parameter set with mu = 2 (not the default 1), so the sweep over lambda = 0.1, 0.2, …, 0.5 must
    /// write 2/(lambda+2) = 0.95238…, 0.90909…, 0.86956…, 0.83333…, 0.8 if it starts from that set.
    /// </summary>
    public class IntervalJobTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("intervals").FullName;
        private readonly IProgressReporter reporter = new NullProgressReporter("Analysis");
        private static Dictionary<Interval, HashSet<string>> Intervals(int points)
        {
            return new Dictionary<Interval, HashSet<string>> { { new Interval("lambda", 0.1, 0.5, points), new HashSet<string> { "lambda" } } };
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static PetriNetBase.PetriNet RepairableUnit(out SensitivityConfiguration current)
        {
            var net = PetriNetHelper.LoadPetriNetFromFile("models/RepairableUnit.pnml");
            current = new SensitivityConfiguration(new Dictionary<string, double> { { "lambda", 0.1 }, { "mu", 2 } }) { Name = "Current" };
            net.SensitivityConfigurationCollection.Add(current);
            net.CurrentSensitivityConfiguration = current;
            return net;
        }

        private static void AssertRows(string file, string header, int points = 5)
        {
            string[] lines = File.ReadAllLines(file);
            double[][] rows = lines.Skip(1).Select(l => l.Split(';').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();

            Assert.Equal(header, lines[0]);
            Assert.Equal(new[] { 0.1, 0.2, 0.3, 0.4, 0.5 }.Take(points), rows.Select(r => r[0]), new Close(1e-12));
            Assert.Equal(rows.Select(r => 2 / (r[0] + 2)), rows.Select(r => r[1]), new Close(1e-9));
        }

        private IWorkflow Sweep(PetriNetBase.PetriNet net, int points)
        {
            var rewards = net.StateRewardConfigurationCollection.Select(r => r.Map()).ToList();
            var analysis = new AnalysisWorkflowFactory(net, WorkflowUtils.LoadConfigurationFromCSV("models/explicit-steady.csv"), rewards,
                new List<StateBasedRewardConfiguration>(), new List<EventBasedRewardConfiguration>(), new List<EventBasedRewardConfiguration>(),
                new List<RewardBasedRewardConfiguration>(), new Dictionary<string, HashSet<string>>());
            return new IntervalAnalysisWorkflowFactory(net, Intervals(points), analysis, false, folder).MakeWorkflow(reporter);
        }

        /// <summary>The interval sweep around the explicit steady-state analysis; afterwards the net has its own set back, unchanged. One point is From.</summary>
        [Theory]
        [InlineData(5)]
        [InlineData(1)]
        public void IntervalSweepWritesOneRowPerGridPointAndRestoresTheNet(int points)
        {
            var net = RepairableUnit(out SensitivityConfiguration current);
            var sweep = Sweep(net, points);

            sweep.Run(CancellationToken.None);

            Assert.True(sweep.IsSuccessful, sweep.ErrorMessage);
            AssertRows(Directory.GetFiles(folder, "results_*.csv").Single(), "lambda;Availability_inst", points);
            Assert.Same(current, net.CurrentSensitivityConfiguration);
            Assert.Equal(new[] { current }, net.SensitivityConfigurationCollection);
            Assert.Equal(0.1, current["lambda"]);
        }

        /// <summary>The interval sweep, cancelled: it ends as cancelled and no longer running, and the net has its own set back.</summary>
        [Fact]
        public void CancelledIntervalSweepStopsRunning()
        {
            var net = RepairableUnit(out SensitivityConfiguration current);
            var sweep = Sweep(net, 5);

            sweep.Run(new CancellationToken(true));

            Assert.False(sweep.IsSuccessful);
            Assert.Equal("CANCELED", sweep.ErrorMessage);
            Assert.False(sweep.IsRunning);
            Assert.Same(current, net.CurrentSensitivityConfiguration);
        }

        /// <summary>The symbolic interval sweep: the symbolic run once, then its expression evaluated at every grid point.</summary>
        [Fact]
        public void SymbolicSweepWritesTheSameRows()
        {
            var net = RepairableUnit(out _);
            string file = Path.Combine(folder, "symbolic.csv");
            var symbolic = new SymbolicSteadyStateWorkflow(net, StateSpaceType.Symbolic, new[] { "Availability" }, reporter,
                SymbolicEvaluationPolicy.Minimal, new[] { "lambda" });
            var sweep = new SymbolicIntervalSteadyStateAnalysisWorkflow(net, Intervals(5), symbolic, reporter, file);

            sweep.Run(CancellationToken.None);

            Assert.True(sweep.IsSuccessful, sweep.ErrorMessage);
            AssertRows(file, "lambda;Availability");
        }

        /// <summary>The symbolic interval sweep, a mistake: SpareUnit's CTL-based BothFailed on the explicit state space, which refuses CTL.</summary>
        [Fact]
        public void SymbolicSweepFailsWithTheInnerMessageAndWritesNoFile()
        {
            var net = PetriNetHelper.LoadPetriNetFromFile("models/SpareUnit.pnml");
            string file = Path.Combine(folder, "symbolic.csv");
            var symbolic = new SymbolicSteadyStateWorkflow(net, StateSpaceType.Explicit, new[] { "BothFailed" }, reporter,
                SymbolicEvaluationPolicy.Minimal, new[] { "lambda" });
            var sweep = new SymbolicIntervalSteadyStateAnalysisWorkflow(net, Intervals(5), symbolic, reporter, file);

            sweep.Run(CancellationToken.None);

            Assert.False(sweep.IsSuccessful);
            Assert.Equal("Can't evaluate reward with CTL expression component explicitly", sweep.ErrorMessage);
            Assert.False(File.Exists(file));
        }
    }
}
