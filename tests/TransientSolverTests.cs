/*
 * Runs each transient solver on the three-state chain from state 0 and checks its result against
 * the closed form in ThreeStateChain, within an absolute 1e-8 per state. Each case configures the
 * shared operation context and builds Q through one buffer provider. It then sets the generator,
 * time, reporter and initial distribution before Execute, and reads ResultDistribution afterwards.
 * Uniformization covers a plain and an accumulated run, and TR-BDF2 passes its linear systems to a
 * Gauss-Seidel solver.
 */
using System.Linq;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Markovian.Steadystate;
using WELSATRO.Analysis.Markovian.Transient;
using Xunit;

namespace WELSATRO.Analysis.Tests
{
    /// <summary>
    /// Each transient solver of 004, set up as AnalysisWorkflow.InitializeUniformization and
    /// InitializeTrbdf2 do, starting in state 0, against the closed form of the hand-worked chain.
    /// At t = 1: pi(1) = (0.3188981172..., 0.1110973989..., 0.5700044839...) and the integral over
    /// [0, 1] = (0.5380848527..., 0.0987669557..., 0.3631481916...). At t = 15 uniformization
    /// truncates on the left and stops early, below the Poisson mean, with the right tail weight.
    /// </summary>
    public class TransientSolverTests
    {
        internal const double Time = 1.0;

        [Theory]
        [InlineData("Uniformization", Time)]
        [InlineData("Uniformization", 15.0)]
        [InlineData("AccumulatedUniformization", Time)]
        [InlineData("TrBdf2", Time)]
        public void SolverFollowsTheClosedForm(string solver, double time)
        {
            // Each case reconfigures the process-wide context itself, so its outcome does not
            // depend on which test ran before it.
            OperationContext.Default.Configure(OperationConfigurations.Sequential());
            var factory = new DisposingBufferProviderFactory();
            // The same factory is also handed to the solvers for their own working buffers.
            using (IBufferProvider buffers = factory.Make())
            {
                IMatrix<double> generator = ThreeStateChain.Generator(buffers, x => x);
                ITransientSolver<double> algorithm;
                if (solver == "TrBdf2")
                {
                    var inner = new GaussSeidelIteration { Tolerance = 1e-14, MaxIterations = 1000, ProgressReporter = new NullProgressReporter("Gauss-Seidel") };
                    algorithm = new TrBdf2 { Tolerance = 4e-8, InnerLinearEquationSolver = inner, BufferProviderFactory = factory };
                }
                else
                {
                    algorithm = new Uniformization { Tolerance = 1e-10, IsAccumulated = solver == "AccumulatedUniformization", BufferProviderFactory = factory };
                }
                algorithm.GeneratorMatrix = generator;
                algorithm.Time = time;
                algorithm.ProgressReporter = new NullProgressReporter(solver);
                // Setting entry 0 to 1 gives the start in state 0 that the closed form assumes.
                algorithm.InitialDistribution = buffers.GetLeftCompatibleVector(generator);
                algorithm.InitialDistribution[0] = 1.0;

                algorithm.Execute();

                // The accumulated run yields the integral of pi(s) over [0, time] rather than
                // pi(time), so it is checked against the other closed form.
                double[] expected = solver == "AccumulatedUniformization" ? ThreeStateChain.Accumulated(time) : ThreeStateChain.Transient(time);
                Assert.Equal(expected, algorithm.ResultDistribution.ToArray(), new Close(1e-8));
            }
        }
    }
}
