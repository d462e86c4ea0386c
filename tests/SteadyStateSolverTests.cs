/*
 * Runs nine steady-state solvers on the same three-state generator and checks that each gives the
 * known probability vector, then checks that the block power iteration gives the same answer under
 * the sequential and the parallel operation configurations. Each test first sets the global
 * OperationContext.Default, builds the generator from one shared buffer provider, and passes it to
 * Solve. Solve gets a configured solver from Create, runs it, and normalizes the result where the
 * solver does not. Create picks the matrix and right-hand side for each solver: the raw generator
 * with a zero right side, the normalized linear system with a unit vector, or a block generator
 * with a block-split zero vector for the group solvers.
 */
using System.Linq;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Markovian.Decomposition;
using WELSATRO.Analysis.Markovian.Steadystate;
using Xunit;

namespace WELSATRO.Analysis.Tests
{
    /// <summary>
    /// Each steady-state solver of 004, set up as AnalysisWorkflow.Initialize* does, must find
    /// pi = (2/9, 1/9, 2/3) of the hand-worked chain.
    /// </summary>
    public class SteadyStateSolverTests
    {
        /// <summary>
        /// Solver stopping tolerance; the assertions use the looser 1e-10 so that a converged
        /// result passes.
        /// </summary>
        private const double Tolerance = 1e-12;
        private const long MaxIterations = 10000;
        /// <summary>
        /// One static factory is shared by every solver in this class, except GroupJacobi, which
        /// gets its own.
        /// </summary>
        private static readonly IFactory<IBufferProvider> BufferProviderFactory = new DisposingBufferProviderFactory();

        [Theory]
        [InlineData("Power")]
        [InlineData("Jacobi")]
        [InlineData("GaussSeidel")]
        [InlineData("Bicgstab")]
        [InlineData("GBicgstab")]
        [InlineData("IdrStab")]
        [InlineData("Lu")]
        [InlineData("GroupGaussSeidel")]
        [InlineData("GroupJacobi")]
        public void SolverFindsTheSteadyState(string solver)
        {
            // OperationContext.Default is global, and SequentialAndParallelConfigurationsAgree
            // leaves it set to Parallel, so each case resets it to keep this test independent of
            // run order.
            OperationContext.Default.Configure(OperationConfigurations.Sequential());
            using (IBufferProvider buffers = BufferProviderFactory.Make())
            {
                // The group solvers need a block generator (third argument true), because
                // BlockZero casts the matrix to IBlockMatrix.
                IMatrix<double> generator = ThreeStateChain.Generator(buffers, x => x, solver.StartsWith("Group"));

                Assert.Equal(ThreeStateChain.SteadyState, Solve(solver, generator, buffers), new Close(1e-10));
            }
        }

        /// <summary>
        /// On a 3-state chain the two configurations only differ in the block operations, so the
        /// power iteration runs on the block generator under each.
        /// </summary>
        [Fact]
        public void SequentialAndParallelConfigurationsAgree()
        {
            using (IBufferProvider buffers = BufferProviderFactory.Make())
            {
                OperationContext.Default.Configure(OperationConfigurations.Sequential());
                // A fresh generator is built for each configuration, so the parallel run starts
                // from its own matrix.
                double[] sequential = Solve("Power", ThreeStateChain.Generator(buffers, x => x, true), buffers);
                OperationContext.Default.Configure(OperationConfigurations.Parallel());
                double[] parallel = Solve("Power", ThreeStateChain.Generator(buffers, x => x, true), buffers);

                Assert.Equal(ThreeStateChain.SteadyState, sequential, new Close(1e-10));
                // The two configurations must agree to 1e-15, which is far tighter than the 1e-10
                // check against the exact answer.
                Assert.Equal(sequential, parallel, new Close(1e-15));
            }
        }

        /// <summary>
        /// Runs the solver and, as GetProbabilityVectorForSteadyState does, normalizes the result of
        /// LU and the group solvers.
        /// </summary>
        private static double[] Solve(string name, IMatrix<double> generator, IBufferProvider buffers)
        {
            ILinearEquationSolver<double> solver = Create(name, generator, buffers);
            solver.Execute();
            // These solvers return an unnormalized vector. For example, a result of (2, 1, 6) sums
            // to 9 and scales to (2/9, 1/9, 6/9), which is the expected pi.
            if (name == "Lu" || name.StartsWith("Group"))
            {
                solver.ResultVector.Scale(1.0 / solver.ResultVector.Sum());
            }
            return solver.ResultVector.ToArray();
        }

        private static ILinearEquationSolver<double> Create(string name, IMatrix<double> q, IBufferProvider buffers)
        {
            // The initial guess is uniform, 1/3 per state for three rows, written into a buffer
            // that is left-compatible with q.
            IVector<double> uniform = Vectors.Set(buffers.GetLeftCompatibleVector(q), Vectors.Constant(q.Rows, 1.0 / q.Rows));
            // Solvers that work on the raw generator solve pi Q = 0, so their right side is zero.
            IVector<double> zero = Vectors.Constant(q.Columns, 0.0);
            // This vector has length q.Columns and is built from index q.Columns - 1. It is the
            // right side for the normalized systems used by Jacobi and Gauss-Seidel.
            IVector<double> unit = Vectors.Identity(q.Columns, q.Columns - 1);
            var reporter = new NullProgressReporter(name);
            switch (name)
            {
                case "Power":
                    return new PowerIteration { BufferProviderFactory = BufferProviderFactory, Matrix = q, RightVector = zero, InitialGuess = uniform, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
                case "Jacobi":
                    return new JacobiIteration { BufferProviderFactory = BufferProviderFactory, Matrix = q.ToNormalizedLinearSystem(), RightVector = unit, InitialGuess = uniform, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
                case "GaussSeidel":
                    return new GaussSeidelIteration { Matrix = q.ToNormalizedLinearSystem(), RightVector = unit, InitialGuess = uniform, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
                case "Bicgstab":
                    return new BicgstabIteration { BufferProviderFactory = BufferProviderFactory, Matrix = q, RightVector = zero, InitialGuess = uniform, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
                case "GBicgstab":
                    // GBicgstab and IdrStab take an LU inner solver that is built with a null
                    // matrix, right side and guess, plus a shadow space and minimizer degree of 1.
                    return new GBicgstabIteration { BufferProviderFactory = BufferProviderFactory, Matrix = q, RightVector = zero, InitialGuess = uniform, InnerSolver = Lu(null, null, null), ShadowSpaceSize = 1, MinimizerDegree = 1, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
                case "IdrStab":
                    return new IdrStabIteration { BufferProviderFactory = BufferProviderFactory, Matrix = q, RightVector = zero, InitialGuess = uniform, InnerSolver = Lu(null, null, null), ShadowSpaceSize = 1, MinimizerDegree = 1, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
                case "Lu":
                    return Lu(q, zero, uniform);
                case "GroupGaussSeidel":
                    // The inner Gauss-Seidel has no matrix here. It uses a tighter tolerance
                    // (1e-14) than the outer 1e-12 and is capped at 100 iterations.
                    var innerGaussSeidel = new GaussSeidelIteration { Tolerance = 1e-14, MaxIterations = 100, ProgressReporter = reporter };
                    return new GroupGaussSeidelIteration { BufferProviderFactory = BufferProviderFactory, InnerLinearEquationSolver = innerGaussSeidel, Matrix = q, RightVector = BlockZero(q), InitialGuess = uniform, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
                // This branch catches any name not matched above; among the theory data, that is
                // only GroupJacobi.
                default:
                    // The inner-solver factory makes a new, unconfigured LU solver on every call,
                    // and the buffer factory here is a fresh one rather than the shared field.
                    return new GroupJacobiIteration { BufferProviderFactory = new DisposingBufferProviderFactory(), InnerLinearEquationSolverFactory = Factory.Func<ILinearEquationSolver<double>>(() => Lu(null, null, null)), Matrix = q, RightVector = BlockZero(q), InitialGuess = uniform, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
            }
        }

        /// <summary>
        /// The decomposition algorithm is built inside, so each LU solver owns its own
        /// decomposition instance.
        /// </summary>
        private static LuLinearEquationSolver Lu(IMatrix<double> q, IVector<double> right, IVector<double> guess)
        {
            return new LuLinearEquationSolver
            {
                BufferProviderFactory = BufferProviderFactory,
                Matrix = q,
                RightVector = right,
                InitialGuess = guess,
                ProgressReporter = new NullProgressReporter("LU Solver"),
                LuDecompositionAlgorithm = new LuDecompositionAlgorithm { ProgressReporter = new NullProgressReporter("LU Decomposition") }
            };
        }

        private static IVector<double> BlockZero(IMatrix<double> q)
        {
            // This splits a zero vector of length q.Rows into pieces matching the column block
            // lengths. The cast throws InvalidCastException for a generator built without the
            // block flag.
            return Vectors.Constant(q.Rows, 0.0).Split(((IBlockMatrix<double>)q).ColumnBlockLengths.ToArray());
        }
    }
}
