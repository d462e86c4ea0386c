using System.Collections.Generic;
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
using Xunit;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace WELSATRO.Analysis.Tests
{
    /// <summary>
    /// The high-precision, symbolic and MTFF jobs through their factories, joined as
    /// example/Program.cs joins them: MakeWorkflow(reporter), Run, then AnalysisResults.
    ///
    /// RepairableUnit (Up -lambda-> Down -mu-> Up, lambda = 0.1, mu = 1):
    ///     Availability = mu/(lambda+mu), with lambda free and mu = 1: 1/(1+lambda);
    ///     failure mode Down>0: the one safe state Up leaves at rate lambda, so MTFF = 1/lambda = 10,
    ///     dMTFF/dlambda = -1/lambda^2 = -100, and every failure ends in Down (probability 1).
    /// High precision takes lambda as the double 0.1 = 0.1000000000000000055511151231257827021181583404541015625
    /// exactly (EFloat.FromDouble), so at 256 bits
    ///     1/(1+lambda)    =   0.9090909090909090863213924602266258891697257217853206421…  (double: 0.9090909090909091)
    ///     -1/(1+lambda)^2 =  -0.8264462809917355288488127376021297368927593617842339233…
    ///     1/lambda        =   9.9999999999999994448884876874217606030632761503617820762…  (double: 10)
    ///     -1/lambda^2     = -99.999999999999988897769753748435520210056624964937919092…
    /// The tests compute these with PeterO.Numbers and ask for 60 significant digits.
    ///
    /// SpareUnit under its parameter set Stressed (mu = 1, sigma = 10, lambda = 0.02 unless free),
    /// markings (Working, Spare, Failed) A = (1,1,0), B = (0,1,1), C = (1,0,1), D = (0,2,0), E = (0,0,2).
    /// The failure modes Failed>1 (E) and Spare>1 (D) leave A, B and C safe, with
    ///     A -fail lambda-> B, A -commonCause 0.1 lambda-> E, B -switchover sigma-> C, B -repair mu-> D,
    ///     C -fail lambda-> E, C -repair mu-> A.
    /// First-step equations for the time to failure T and the probability P of failing into E:
    ///     T_A = (1 + lambda T_B)/(1.1 lambda),  T_B = (1 + 10 T_C)/11,  T_C = (1 + T_A)/(lambda + 1),
    ///     P_A = (0.1 + P_B)/1.1,                P_B = 10 P_C/11,        P_C = (lambda + P_A)/(lambda + 1),
    /// solve to
    ///     MTFF          = 10 (lambda^2 + 22 lambda + 11)/(lambda (121 lambda + 21)),
    ///     dMTFF/dlambda = -10 (2641 lambda^2 + 2662 lambda + 231)/(lambda^2 (121 lambda + 21)^2),
    ///     P(Failed>1)   = (111 lambda + 11)/(121 lambda + 21),  P(Spare>1) = 1 - P(Failed>1),
    ///     dP(Failed>1)/dlambda = 1000/(121 lambda + 21)^2 = -dP(Spare>1)/dlambda;
    /// at lambda = 0.02: MTFF = 286010/1171 = 244.24423569…, P(Failed>1) = 661/1171 = 0.56447480…
    /// </summary>
    public class SymbolicAndMtffJobTests
    {
        private const string RepairableUnit = "models/RepairableUnit.pnml";
        private const string SpareUnit = "models/SpareUnit.pnml";
        private const int Bits = 256;
        private static readonly EContext Context = EContext.ForPrecisionAndRounding(Bits, ERounding.HalfEven);
        private static readonly EFloat Lambda = EFloat.FromDouble(0.1);
        private static readonly double[] Lambdas = { 0.02, 0.1, 0.5, 3 };
        private static readonly string[] Free = { "lambda" };

        private static double SpareMtff(double l) => 10 * (l * l + 22 * l + 11) / (l * (121 * l + 21));

        private static double SpareMtffSensitivity(double l) => -10 * (2641 * l * l + 2662 * l + 231) / (l * l * (121 * l + 21) * (121 * l + 21));

        private static double SpareBothFailed(double l) => (111 * l + 11) / (121 * l + 21);

        private static double SpareBothFailedSensitivity(double l) => 1000 / ((121 * l + 21) * (121 * l + 21));

        private static IWorkflow Run(IWorkflowFactory factory)
        {
            IWorkflow workflow = factory.MakeWorkflow(new NullProgressReporter("Analysis"));
            workflow.Run(CancellationToken.None);
            return workflow;
        }

        /// <summary>The example's mtff, mtff-hp and symbolic-mtff commands, and the high-precision symbolic factory.</summary>
        private static IWorkflow Mtff(string command, string model, params string[] failureModes)
        {
            var net = PetriNetHelper.LoadPetriNetFromFile(model);
            return Run(command == "mtff" ? new MtffWorkflowFactory(net, failureModes, AlgorithmType.Lu, Free)
                : command == "mtff-hp" ? new HighPrecisionMtffWorkflowFactory(net, failureModes, AlgorithmType.Lu, Bits, ERounding.HalfEven, Free)
                : command == "symbolic-mtff" ? new SymbolicMtffWorkflowFactory(net, failureModes, SymbolicEvaluationPolicy.Minimal, Free)
                : (IWorkflowFactory)new HighPrecisionSymbolicMtffWorkflowFactory(net, failureModes, SymbolicEvaluationPolicy.Minimal, Free, Bits, ERounding.HalfEven));
        }

        private static IWorkflow HighPrecision(string model, string configurationFile, string reward, params string[] sensitivities)
        {
            return Run(HighPrecisionFactory(model, configurationFile, reward, sensitivities));
        }

        private static IWorkflowFactory HighPrecisionFactory(string model, string configurationFile, string reward, params string[] sensitivities)
        {
            var net = PetriNetHelper.LoadPetriNetFromFile(model);
            var configuration = WorkflowUtils.LoadConfigurationFromCSV(configurationFile);
            configuration.AlgorithmType = AlgorithmType.Lu;
            if (configuration.GeneratorType == GeneratorType.BlockKronecker)
            {
                configuration.Partitions = net.AssembleKPartition(1);
            }
            var rewards = net.StateRewardConfigurationCollection.Where(r => r.ConfigurationName == reward).Select(r => r.Map()).ToList();
            return new HighPrecisionAnalysisWorkflowFactory(net, configuration, rewards, new List<StateBasedRewardConfiguration>(),
                new List<EventBasedRewardConfiguration>(), new List<EventBasedRewardConfiguration>(), new List<RewardBasedRewardConfiguration>(),
                new Dictionary<string, HashSet<string>> { { reward, new HashSet<string>(sensitivities) } }, Bits, ERounding.HalfEven);
        }

        private static IAnalysisResult Result(IWorkflow workflow, string name)
        {
            Assert.True(workflow.IsSuccessful, workflow.ErrorMessage);
            return workflow.AnalysisResults.Single(r => r.ResultName == name);
        }

        private static T Result<T>(IWorkflow workflow, string name)
        {
            return ((AnalysisResult<T>)Result(workflow, name)).ResultValue;
        }

        private static double Number(IWorkflow workflow, string name)
        {
            return Result(workflow, name) is AnalysisResult<EFloat> precise ? precise.ResultValue.ToDouble() : Result<double>(workflow, name);
        }

        private static double Evaluate(IWorkflow workflow, string name, double lambda)
        {
            var values = new Dictionary<string, double> { { "lambda", lambda } };
            return EvaluateConstantExpressionsVisitor.ReduceExpressionToDouble(null, values, Result<Expression>(workflow, name));
        }

        private static void AssertClose(double expected, double actual)
        {
            Assert.Equal(expected, actual, 1e-9 * System.Math.Abs(expected));
        }

        private static void AssertDigits(EFloat expected, EFloat actual)
        {
            EContext digits = EContext.ForPrecision(60);
            Assert.Equal(expected.ToEDecimal().RoundToPrecision(digits).ToString(), actual.ToEDecimal().RoundToPrecision(digits).ToString());
        }

        /// <summary>
        /// The high-precision steady state on the explicit and on the symbolic (block Kronecker)
        /// path, with LU. The workflow normalises the LU result and the sensitivity vector with
        /// double factors, so the values hold to double accuracy (the MTFF test below checks 60
        /// digits).
        /// </summary>
        [Theory]
        [InlineData("models/explicit-steady.csv")]
        [InlineData("models/symbolic-kronecker-steady.csv")]
        public void HighPrecisionSteadyStateAvailabilityAndSensitivity(string configurationFile)
        {
            var workflow = HighPrecision(RepairableUnit, configurationFile, "Availability", "lambda");

            double availability = 1 / (1 + Lambda.ToDouble());
            AssertClose(availability, Result<EFloat>(workflow, "Availability_inst").ToDouble());
            AssertClose(-availability * availability, Result<EFloat>(workflow, "Availability_sens_lambda").ToDouble());
        }

        /// <summary>High precision with the block Kronecker generator of the explicit state space (see SharedStep.pnml).</summary>
        [Fact]
        public void HighPrecisionSteadyStateOfASharedStepWithABlockKroneckerGenerator()
        {
            var workflow = HighPrecision("SharedStep.pnml", "models/explicit-kronecker-steady.csv", "ZMarked");

            AssertClose(503.0 / 1179, Result<EFloat>(workflow, "ZMarked_inst").ToDouble());
        }

        /// <summary>High precision, a mistake: a CTL reward (SpareUnit's BothFailed) on the explicit state space is refused alone, as NA.</summary>
        [Fact]
        public void HighPrecisionCtlRewardOnTheExplicitStateSpaceIsNotAvailable()
        {
            var workflow = HighPrecision(SpareUnit, "models/explicit-steady.csv", "BothFailed");

            Assert.Equal("NA", Result(workflow, "BothFailed_inst").ValueString);
        }

        /// <summary>High precision, cancelled: the run ends as cancelled and no longer running.</summary>
        [Fact]
        public void CancelledHighPrecisionRunStopsRunning()
        {
            IWorkflow workflow = HighPrecisionFactory(RepairableUnit, "models/explicit-steady.csv", "Availability").MakeWorkflow(new NullProgressReporter("Analysis"));

            workflow.Run(new CancellationToken(true));

            Assert.False(workflow.IsSuccessful);
            Assert.Equal("CANCELED", workflow.ErrorMessage);
            Assert.False(workflow.IsRunning);
        }

        /// <summary>Symbolic steady state: the double and the high-precision factory, each on both state spaces.</summary>
        [Theory]
        [InlineData(false, StateSpaceType.Explicit)]
        [InlineData(false, StateSpaceType.Symbolic)]
        [InlineData(true, StateSpaceType.Explicit)]
        [InlineData(true, StateSpaceType.Symbolic)]
        public void SymbolicAvailabilityIsMuOverLambdaPlusMu(bool highPrecision, StateSpaceType stateSpace)
        {
            var net = PetriNetHelper.LoadPetriNetFromFile(RepairableUnit);
            var rewards = new[] { "Availability" };
            var workflow = Run(highPrecision
                ? new HighPrecisionSymbolicSteadyStateWorkflowFactory(net, stateSpace, rewards, SymbolicEvaluationPolicy.Minimal, Free, Bits, ERounding.HalfEven)
                : (IWorkflowFactory)new SymbolicSteadyStateWorkflowFactory(net, stateSpace, rewards, SymbolicEvaluationPolicy.Minimal, Free));

            foreach (double lambda in Lambdas)
            {
                AssertClose(1 / (lambda + 1), Evaluate(workflow, "Availability", lambda));
            }
        }

        /// <summary>MTFF in double and in high precision, one failure mode and two.</summary>
        [Theory]
        [InlineData("mtff")]
        [InlineData("mtff-hp")]
        public void MtffAndFailureProbabilitiesWithTheirSensitivities(string command)
        {
            var unit = Mtff(command, RepairableUnit, "Down>0");
            AssertClose(10, Number(unit, "MTFF"));
            AssertClose(-100, Number(unit, "MTFF_sens_lambda"));
            AssertClose(1, Number(unit, "Down>0"));
            if (command == "mtff-hp")
            {
                AssertDigits(EFloat.One.Divide(Lambda, Context), Result<EFloat>(unit, "MTFF"));
                AssertDigits(EFloat.One.Divide(Lambda.Multiply(Lambda, Context), Context).Negate(), Result<EFloat>(unit, "MTFF_sens_lambda"));
            }

            var spare = Mtff(command, SpareUnit, "Failed>1", "Spare>1");
            const double lambda = 0.02;
            AssertClose(SpareMtff(lambda), Number(spare, "MTFF"));
            AssertClose(SpareMtffSensitivity(lambda), Number(spare, "MTFF_sens_lambda"));
            AssertClose(SpareBothFailed(lambda), Number(spare, "Failed>1"));
            AssertClose(1 - SpareBothFailed(lambda), Number(spare, "Spare>1"));
            AssertClose(SpareBothFailedSensitivity(lambda), Number(spare, "Failed>1_sens_lambda"));
            AssertClose(-SpareBothFailedSensitivity(lambda), Number(spare, "Spare>1_sens_lambda"));
        }

        /// <summary>Symbolic MTFF in double and in high precision, one failure mode and two.</summary>
        [Theory]
        [InlineData("symbolic-mtff")]
        [InlineData("symbolic-mtff-hp")]
        public void SymbolicMtffIsTheClosedFormInLambda(string command)
        {
            var unit = Mtff(command, RepairableUnit, "Down>0");
            var spare = Mtff(command, SpareUnit, "Failed>1", "Spare>1");

            foreach (double lambda in Lambdas)
            {
                AssertClose(1 / lambda, Evaluate(unit, "MTFF", lambda));
                AssertClose(1, Evaluate(unit, "Down>0", lambda));
                AssertClose(SpareMtff(lambda), Evaluate(spare, "MTFF", lambda));
                AssertClose(SpareBothFailed(lambda), Evaluate(spare, "Failed>1", lambda));
                AssertClose(1 - SpareBothFailed(lambda), Evaluate(spare, "Spare>1", lambda));
            }
        }

        /// <summary>MTFF and symbolic MTFF, a mistake: a failure mode naming no place fails the run with the CTL checker's message.</summary>
        [Theory]
        [InlineData("mtff")]
        [InlineData("mtff-hp")]
        [InlineData("symbolic-mtff")]
        [InlineData("symbolic-mtff-hp")]
        public void FailureModeWithAnUnknownPlaceFailsTheRun(string command)
        {
            var workflow = Mtff(command, RepairableUnit, "Broken>0");

            Assert.False(workflow.IsSuccessful);
            Assert.Contains("Unknown place 'Broken'", workflow.ErrorMessage);
        }
    }
}
