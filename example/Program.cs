/*
 * A console front end that parses a command, a model path and command-specific arguments, builds
 * the matching workflow and prints each result as name;value. The rewards command goes through
 * RewardWorkflow; the interval commands build and run their own workflow; every other command
 * builds a factory that the shared tail of Run turns into a workflow and runs. The exit code is 0
 * on success, 1 on any error or failed run and 2 for a too-short argument list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using PeterO.Numbers;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.PetriNet.Pnml;
using WELSATRO.Analysis.PetriNet.Rewards;
using WELSATRO.Analysis.PetriNet.SymbolicComputation;
using WELSATRO.Analysis.SimpleWorkflowRunner;
using WELSATRO.Analysis.SimpleWorkflowRunner.AnalysisResult;
using WELSATRO.Analysis.SimpleWorkflowRunner.API;
using WELSATRO.Analysis.SimpleWorkflowRunner.Mtff;
using WELSATRO.Analysis.SimpleWorkflowRunner.VariableIntervals;

namespace WELSATRO.Analysis.Example
{
    /// <summary>
    /// Does the host's part: loads a model and a configuration, runs the library's workflows and
    /// prints each result as name;value.
    /// </summary>
    public static class Program
    {
        private const int Precision = 256;

        public static int Main(string[] args)
        {
            // The command, the model and one command-specific argument are required; later
            // arguments are read per command.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: rewards|highprecision|symbolic|symbolic-hp|mtff|mtff-hp|symbolic-mtff|interval|symbolic-interval <model.pnml> ... (see README.md)");
                return 2;
            }

            try
            {
                return Run(args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                // Any exception from parsing, loading or running ends here, so a bad enum name or
                // number exits with 1 and only its message.
                return 1;
            }
        }

        private static int Run(string[] args)
        {
            string command = args[0];
            string model = args[1];
            // The net is loaded once up front; the rewards command loads it again from the path
            // inside CalculateRewards.
            var net = PetriNetHelper.LoadPetriNetFromFile(model);

            if (command == "rewards")
            {
                var configuration = Configuration(args[2], net);
                // args[3] is a comma-separated list of reward names; each gets instantaneous
                // results, and accumulated ones only for a transient analysis. The optional
                // args[4] lists sensitivity variables shared by all the rewards.
                var options = List(args[3]).Select(r => new RewardOptions
                {
                    ConfigurationName = r,
                    Instantaneous = true,
                    Accumulated = configuration.AnalysisType == AnalysisType.Transient,
                    SensitivityVariables = new HashSet<string>(List(Optional(args, 4)))
                }).ToList();
                // A refused configuration throws here and reaches Main, before any workflow runs.
                configuration.Check(options);
                var result = new RewardWorkflow().CalculateRewards(model, options, configuration, loggingMethod: LoggingMethod.Console);
                return Print(result.AnalysisResults, result.ErrorMessage);
            }

            // Only warnings and errors are printed, so progress messages stay off the console.
            var reporter = new ConsoleProgressReporter("Analysis", ReportMessageLevel.Warning);
            IWorkflowFactory factory;
            switch (command)
            {
                case "highprecision":
                {
                    var configuration = Configuration(args[2], net);
                    var rewards = List(args[3]);
                    configuration.Check(rewards.Select(r => new RewardOptions { ConfigurationName = r, Instantaneous = true }).ToList());
                    factory = new HighPrecisionAnalysisWorkflowFactory(net, configuration,
                        StateRewards(net, rewards), new List<StateBasedRewardConfiguration>(),
                        new List<EventBasedRewardConfiguration>(), new List<EventBasedRewardConfiguration>(),
                        ComplexRewards(net, rewards), new Dictionary<string, HashSet<string>>(), Precision, ERounding.HalfEven);
                    break;
                }
                case "symbolic":
                case "symbolic-hp":
                {
                    // Enum names are parsed case-insensitively.
                    var stateSpace = (StateSpaceType)Enum.Parse(typeof(StateSpaceType), args[2], true);
                    factory = command == "symbolic"
                        ? (IWorkflowFactory)new SymbolicSteadyStateWorkflowFactory(net, stateSpace, List(args[3]), SymbolicEvaluationPolicy.Minimal, List(Optional(args, 4)))
                        : new HighPrecisionSymbolicSteadyStateWorkflowFactory(net, stateSpace, List(args[3]), SymbolicEvaluationPolicy.Minimal, List(Optional(args, 4)), Precision, ERounding.HalfEven);
                    break;
                }
                case "mtff":
                case "mtff-hp":
                {
                    var algorithm = (AlgorithmType)Enum.Parse(typeof(AlgorithmType), args[2], true);
                    // Failure modes are separated by semicolons, unlike reward names, which are
                    // separated by commas.
                    var failureModes = args[3].Split(';');
                    factory = command == "mtff"
                        ? (IWorkflowFactory)new MtffWorkflowFactory(net, failureModes, algorithm, List(Optional(args, 4)))
                        : new HighPrecisionMtffWorkflowFactory(net, failureModes, algorithm, Precision, ERounding.HalfEven, List(Optional(args, 4)));
                    break;
                }
                case "symbolic-mtff":
                    factory = new SymbolicMtffWorkflowFactory(net, args[2].Split(';'), SymbolicEvaluationPolicy.Minimal, List(Optional(args, 3)));
                    break;
                case "interval":
                case "symbolic-interval":
                {
                    // The sweep is name=a:b:n, e.g. lambda=0.1:1:10 gives the name lambda, the
                    // numbers 0.1 and 1 and the long 10.
                    var sweep = args[4].Split('=', ':');
                    var interval = new Interval(sweep[0], Number(sweep[1]), Number(sweep[2]), long.Parse(sweep[3], CultureInfo.InvariantCulture));
                    // The swept parameter is mapped to a set that holds only its own name.
                    var intervals = new Dictionary<Interval, HashSet<string>> { { interval, new HashSet<string> { interval.Name } } };
                    var rewards = List(args[3]);
                    IWorkflow workflow;
                    if (command == "interval")
                    {
                        var configuration = Configuration(args[2], net);
                        configuration.Check(rewards.Select(r => new RewardOptions { ConfigurationName = r, Instantaneous = true }).ToList());
                        var analysis = new AnalysisWorkflowFactory(net, configuration,
                            StateRewards(net, rewards), new List<StateBasedRewardConfiguration>(),
                            new List<EventBasedRewardConfiguration>(), new List<EventBasedRewardConfiguration>(),
                            ComplexRewards(net, rewards), new Dictionary<string, HashSet<string>>());
                        workflow = new IntervalAnalysisWorkflowFactory(net, intervals, analysis, false, args[5]).MakeWorkflow(reporter);
                    }
                    else
                    {
                        var stateSpace = (StateSpaceType)Enum.Parse(typeof(StateSpaceType), args[2], true);
                        // The swept name is passed as the only free parameter of the symbolic
                        // workflow.
                        var symbolic = new SymbolicSteadyStateWorkflow(net, stateSpace, rewards, reporter, SymbolicEvaluationPolicy.Minimal, new[] { interval.Name });
                        workflow = new SymbolicIntervalSteadyStateAnalysisWorkflow(net, intervals, symbolic, reporter, args[5]);
                    }

                    workflow.Run(CancellationToken.None);
                    // A successful interval run hands an empty list to Print, so it prints no
                    // lines and exits with 0.
                    return Print(workflow.IsSuccessful ? new List<IAnalysisResult>() : null, workflow.ErrorMessage);
                }
                default:
                    throw new ArgumentException("Unknown command " + command);
            }

            // Shared by every command that set a factory; the rewards and interval commands
            // returned earlier.
            var run = factory.MakeWorkflow(reporter);
            run.Run(CancellationToken.None);
            return Print(run.IsSuccessful ? run.AnalysisResults : null, run.ErrorMessage);
        }

        private static int Print(List<IAnalysisResult> results, string errorMessage)
        {
            // An error message wins even when results exist.
            if (results == null || errorMessage != null)
            {
                // With no message the failure is put down to missing rewards.
                Console.Error.WriteLine(errorMessage ?? "No result: none of the requested rewards is defined in the model.");
                return 1;
            }

            foreach (var result in results)
            {
                Console.WriteLine("{0};{1}", result.ResultName, result.ValueString);
            }

            return 0;
        }

        /// <summary>
        /// The CSV format has no field for partitions, so the host hands them in: one place a part,
        /// as SymbolicSteadyStateWorkflow does, when a block Kronecker generator is asked for.
        /// </summary>
        private static IAnalysisConfiguration Configuration(string file, PetriNetBase.PetriNet net)
        {
            var configuration = WorkflowUtils.LoadConfigurationFromCSV(file);
            if (configuration.GeneratorType == GeneratorType.BlockKronecker)
            {
                // Partitions are needed only for the block Kronecker generator; other generator
                // types keep what the CSV loader set.
                configuration.Partitions = PetriNetHelper.AssembleKPartition(net, 1);
            }

            return configuration;
        }

        /// <summary>
        /// Names that match no configuration in the model are dropped without notice.
        /// </summary>
        private static List<StateBasedRewardConfiguration> StateRewards(PetriNetBase.PetriNet net, IList<string> names) =>
            PetriNetHelper.MapStateRewards(net.StateRewardConfigurationCollection.Where(r => names.Contains(r.ConfigurationName)));

        private static List<RewardBasedRewardConfiguration> ComplexRewards(PetriNetBase.PetriNet net, IList<string> names) =>
            PetriNetHelper.MapComplexRewards(net.ComplexRewardConfigurationCollection.Where(r => names.Contains(r.ConfigurationName)));

        /// <summary>
        /// Null and empty text both give an empty array, so an absent optional argument means no
        /// entries; "a,b" gives ["a", "b"].
        /// </summary>
        private static string[] List(string text) => string.IsNullOrEmpty(text) ? new string[0] : text.Split(',');

        /// <summary>
        /// An index past the end gives null instead of throwing, which List then turns into an
        /// empty array.
        /// </summary>
        private static string Optional(string[] args, int index) => index < args.Length ? args[index] : null;

        /// <summary>
        /// The invariant culture makes "0.1" parse with a dot as the decimal separator in any
        /// locale.
        /// </summary>
        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    }
}
