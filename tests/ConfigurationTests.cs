/*
 * Checks AnalysisConfiguration.Check and WorkflowUtils.LoadConfigurationFromCSV, writing any CSV
 * files into a temporary folder that Dispose removes. The contradiction theory starts from a
 * baseline that Check accepts. It applies one change taken from Contradictions and expects an
 * ArgumentException whose message equals that case's error word for word. The CSV tests write one
 * line to a file, load it, and compare the properties read back as tuples, so a single assertion
 * covers many fields at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WELSATRO.Analysis.SimpleWorkflowRunner;
using WELSATRO.Analysis.SimpleWorkflowRunner.API;
using Xunit;

namespace WELSATRO.Analysis.Tests
{
    /// <summary>
    /// The consistency rules of WorkflowUtils.Check and the one-line CSV format of
    /// LoadConfigurationFromCSV.
    /// </summary>
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, and CreateTempSubdirectory makes a uniquely
        /// named folder, so tests do not see each other's files.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("configuration").FullName;

        public void Dispose()
        {
            // The recursive delete also removes the CSV files written inside the folder, which a
            // plain delete of a non-empty folder would refuse.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Each case breaks exactly one rule of a configuration that passes (explicit, sparse,
        /// steady state, BiCGSTAB, tolerance 1e-10), so the rule's own error must come out.
        /// </summary>
        public static IEnumerable<object[]> Contradictions()
        {
            // These actions build on each other and then override single fields, so each case aims
            // at one rule; applied alone, transient leaves the steady-state Bicgstab in place,
            // which gives the steady-state-algorithm error.
            Action<AnalysisConfiguration> transient = c => { c.AnalysisType = AnalysisType.Transient; c.TransientTime = 3; };
            // Builds on transient and adds an LU inner algorithm, so the TR-BDF2 cases below begin
            // with an outer and an inner algorithm already set.
            Action<AnalysisConfiguration> trbdf2 = c => { transient(c); c.AlgorithmType = AlgorithmType.Trbdf2; c.InnerAlgorithmType = AlgorithmType.Lu; };
            // Leaves the inner algorithm unset; the "needed but not specified" case uses this as
            // it is, and the stopping-criteria case adds GaussSeidel without an inner stop.
            Action<AnalysisConfiguration> group = c => { c.GeneratorType = GeneratorType.BlockKronecker; c.AlgorithmType = AlgorithmType.GroupGaussSeidel; };
            // The last two cases keep the baseline and change only the reward option: an
            // accumulated reward under steady state, and sensitivity variables without a
            // sensitivity algorithm.
            return new List<object[]>
            {
                Case("Dense matrix generation from symbolic state space is inefficient thus not supported.", c => { c.StateSpaceType = StateSpaceType.Symbolic; c.GeneratorType = GeneratorType.Dense; }),
                Case("Steady state algorithm specified for transient analysis.", transient),
                Case("Transient algorithm specified for steady state analysis.", c => c.AlgorithmType = AlgorithmType.Uniformization),
                Case("Time parameter not specified for transient analysis.", c => { transient(c); c.TransientTime = null; c.AlgorithmType = AlgorithmType.Uniformization; }),
                Case("Sensitivity algorithm specified for transient analysis.", c => { transient(c); c.AlgorithmType = AlgorithmType.Uniformization; c.SensitivityAlgorithm = SensitivityAlgorithm.SymbolicDifferential; }),
                Case("Tolerance for the analysis algorithm is not specified.", c => c.Tolerance = null),
                Case("Inner algorithm is needed but not specified.", group),
                Case("Inner algorithm is not needed but specified.", c => c.InnerAlgorithmType = AlgorithmType.Lu),
                Case("Inner algorithm is needed but stopping criteria is not specified.", c => { group(c); c.InnerAlgorithmType = AlgorithmType.GaussSeidel; }),
                Case("TR-BDF2 algorithm is not implemented efficiently for block Kronecker generators, thus the combination is not supported.", c => { trbdf2(c); c.GeneratorType = GeneratorType.BlockKronecker; }),
                Case("Inner maximum iterations specified for TR-BDF2 which requires exact inner solutions.", c => { trbdf2(c); c.InnerMaxIterations = 100; }),
                Case("The specified algorithm requires a block Kronecker generator matrix.", c => { c.AlgorithmType = AlgorithmType.GroupJacobi; c.InnerAlgorithmType = AlgorithmType.Lu; }),
                Case("TR-BDF2 with inner Power iteration is very inefficient thus not supported.", c => { trbdf2(c); c.InnerAlgorithmType = AlgorithmType.Power; c.InnerTolerance = 1e-10; }),
                Case("Grid size is not specified for the finite difference sensitivity algorithm.", c => c.SensitivityAlgorithm = SensitivityAlgorithm.FiniteDifference),
                Case("Transient analysis needed to calculate accumulated rewards.", c => { }, new RewardOptions { ConfigurationName = "Availability", Accumulated = true }),
                Case("Sensitivity algorithm not specified for sensitivity analysis.", c => { }, new RewardOptions { ConfigurationName = "Availability", Instantaneous = true, SensitivityVariables = { "lambda" } })
            };
        }

        /// <summary>
        /// The default option is an instantaneous Availability reward, so every row hands Check a
        /// list of exactly one reward.
        /// </summary>
        private static object[] Case(string error, Action<AnalysisConfiguration> change, RewardOptions option = null)
        {
            return new object[] { error, change, option ?? new RewardOptions { ConfigurationName = "Availability", Instantaneous = true } };
        }

        [Theory]
        [MemberData(nameof(Contradictions))]
        public void CheckRefusesEachContradictionWithItsOwnError(string error, Action<AnalysisConfiguration> change, RewardOptions option)
        {
            // Only these five fields are set; all other optional fields stay null, so they cannot
            // trip a rule by themselves.
            var configuration = new AnalysisConfiguration
            {
                StateSpaceType = StateSpaceType.Explicit,
                GeneratorType = GeneratorType.Sparse,
                AnalysisType = AnalysisType.SteadyState,
                AlgorithmType = AlgorithmType.Bicgstab,
                Tolerance = 1e-10
            };
            // Checking the untouched baseline first shows it is valid, so a throw after the change
            // comes from that change.
            configuration.Check(new List<RewardOptions>());
            change(configuration);

            // Assert.Throws requires exactly ArgumentException, not a subclass, and the message is
            // compared for equality, not containment.
            Assert.Equal(error, Assert.Throws<ArgumentException>(() => configuration.Check(new List<RewardOptions> { option })).Message);
        }

        /// <summary>
        /// A good line (enum names in any case, inner stop "true" = 100 iterations, finite
        /// difference = grid 1e-7) and a blank name (the built-in symbolic defaults).
        /// </summary>
        [Fact]
        public void LoadConfigurationFromCSVReadsALineOrGivesTheDefaults()
        {
            string file = Path.Combine(folder, "good.csv");
            // The nine fields map in order to state space, generator, generator operation
            // configuration, analysis, analysis operation configuration, algorithm, inner
            // algorithm, inner stop and sensitivity algorithm; the mixed spelling of the names
            // checks parsing that ignores case.
            File.WriteAllText(file, "explicit;BLOCKKRONECKER;parallel;SteadyState;Sequential;groupgaussseidel;GaussSeidel;true;FiniteDifference");

            IAnalysisConfiguration read = WorkflowUtils.LoadConfigurationFromCSV(file);
            // The line gives no termination field, so RunWhole comes back as the default.
            Assert.Equal(
                (WorkflowTermination.RunWhole, StateSpaceType.Explicit, GeneratorType.BlockKronecker, OperationConfigurationType.Parallel, AnalysisType.SteadyState, OperationConfigurationType.Sequential),
                (read.WorkflowTermination, read.StateSpaceType, read.GeneratorType.Value, read.GeneratorOperationConfigurationType.Value, read.AnalysisType.Value, read.AnalysisOperationConfigurationType.Value));
            // The line holds no tolerance, time or inner tolerance, yet Tolerance reads 1e-10
            // while InnerTolerance and TransientTime stay null.
            Assert.Equal(
                (AlgorithmType.GroupGaussSeidel, AlgorithmType.GaussSeidel, 100L, (double?)null, SensitivityAlgorithm.FiniteDifference, 1e-7, 1e-10, (double?)null),
                (read.AlgorithmType.Value, read.InnerAlgorithmType.Value, read.InnerMaxIterations.Value, read.InnerTolerance, read.SensitivityAlgorithm.Value, read.GridSize.Value, read.Tolerance.Value, read.TransientTime));
            // The loaded line must also pass Check, which holds together the block Kronecker
            // generator, the group algorithm, inner GaussSeidel with 100 iterations, and finite
            // difference with its grid size.
            read.Check(new List<RewardOptions>());

            // A single space is passed as the file name, with no such file written; a blank name
            // yields the built-in defaults.
            IAnalysisConfiguration defaults = WorkflowUtils.LoadConfigurationFromCSV(" ");
            Assert.Equal(
                (StateSpaceType.Symbolic, GeneratorType.BlockKronecker, OperationConfigurationType.Parallel, AnalysisType.SteadyState, OperationConfigurationType.Parallel, AlgorithmType.Bicgstab, SensitivityAlgorithm.SymbolicDifferential, 1e-10),
                (defaults.StateSpaceType, defaults.GeneratorType.Value, defaults.GeneratorOperationConfigurationType.Value, defaults.AnalysisType.Value, defaults.AnalysisOperationConfigurationType.Value, defaults.AlgorithmType.Value, defaults.SensitivityAlgorithm.Value, defaults.Tolerance.Value));
        }

        /// <summary>
        /// The first line has seven semicolons, so eight parts, and fails the format check. The
        /// second has nine parts, with empty trailing fields, and fails only on the algorithm name.
        /// </summary>
        [Theory]
        [InlineData("Explicit;Sparse;Sequential;SteadyState;Sequential;Bicgstab;;", "violates the 9-part format.")]
        [InlineData("Explicit;Sparse;Sequential;SteadyState;Sequential;BiCG;;;", "contains invalid algorithm type: 'BiCG'")]
        public void LoadConfigurationFromCSVRefusesABadLine(string line, string error)
        {
            string file = Path.Combine(folder, "bad.csv");
            File.WriteAllText(file, line);

            // Only the ending of the message is compared, so any text in front of it does not
            // matter.
            Assert.EndsWith(error, Assert.Throws<ArgumentException>(() => WorkflowUtils.LoadConfigurationFromCSV(file)).Message);
        }
    }
}
