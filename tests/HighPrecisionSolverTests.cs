/*
 * Runs each high-precision steady-state and transient solver on ThreeStateChain with EFloat
 * arithmetic at precision 128 and half-even rounding. The result is converted to double and
 * compared entry by entry with the chain's expected vectors. The constructor sets the global
 * precision context and the default operation context before any matrix is built. Generators,
 * vectors and solvers therefore all compute under one context. Create picks the matrix form,
 * right-hand side and initial guess that each solver is given, and Lu and BlockZero are shared
 * helpers. Each test takes one buffer provider and disposes it through a using block.
 */
using System.Linq;
using PeterO.Numbers;
using WELSATRO.Analysis.Common;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Markovian.HighPrecision;
using WELSATRO.Analysis.Markovian.Transient;
using Xunit;

namespace WELSATRO.Analysis.Tests
{
    /// <summary>
    /// The *OfHighPrecision solvers have their own code, so each runs once on the hand-worked chain,
    /// set up as HighPrecisionAnalysisWorkflow.Initialize* does, under the sequential high-precision
    /// operation configuration.
    /// </summary>
    public class HighPrecisionSolverTests
    {
        /// <summary>
        /// This stopping tolerance is finer than the 1e-10 used in the steady-state comparison, so
        /// convergence error stays below what the assertion measures.
        /// </summary>
        private const double Tolerance = 1e-12;
        private const long MaxIterations = 10000;
        /// <summary>
        /// One shared context serves every division written here and every solver's
        /// PrecisionContext, so all rounding is the same.
        /// </summary>
        private static readonly EContext Context = EContext.ForPrecisionAndRounding(128, ERounding.HalfEven);
        private static readonly IFactory<IBufferProvider> BufferProviderFactory = new HighPrecisionBufferProviderFactory();

        /// <summary>
        /// Precision.Context and OperationContext.Default are global, and xUnit runs this
        /// constructor before each test, so each test starts under the sequential high-precision
        /// configuration.
        /// </summary>
        public HighPrecisionSolverTests()
        {
            Precision.Context = Context;
            OperationContext.Default.Configure(OperationConfigurations.SequentialOfHighPrecision(Context));
        }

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
            using (IBufferProvider buffers = BufferProviderFactory.Make())
            {
                // The group solvers are given the generator in block form (last argument true),
                // because they and BlockZero treat it as an IBlockMatrix.
                IMatrix<EFloat> generator = ThreeStateChain.Generator(buffers, EFloat.FromDouble, solver.StartsWith("Group"));
                ILinearEquationSolver<EFloat> algorithm = Create(solver, generator, buffers);

                algorithm.Execute();
                // Only the LU and group results are rescaled to sum to 1 before comparison: the
                // reciprocal of the sum is taken in Context and then applied as a double, so a
                // result summing to 4 is multiplied by 0.25.
                if (solver == "Lu" || solver.StartsWith("Group"))
                {
                    algorithm.ResultVector.Scale(EFloat.One.Divide(algorithm.ResultVector.Sum(), Context).ToDouble());
                }

                // Close(1e-10) compares each of the three entries separately.
                Assert.Equal(ThreeStateChain.SteadyState, algorithm.ResultVector.Select(x => x.ToDouble()).ToArray(), new Close(1e-10));
            }
        }

        [Theory]
        [InlineData("Uniformization", TransientSolverTests.Time)]
        [InlineData("Uniformization", 15.0)]
        [InlineData("AccumulatedUniformization", TransientSolverTests.Time)]
        [InlineData("TrBdf2", TransientSolverTests.Time)]
        public void TransientSolverFollowsTheClosedForm(string solver, double time)
        {
            using (IBufferProvider buffers = BufferProviderFactory.Make())
            {
                IMatrix<EFloat> generator = ThreeStateChain.Generator(buffers, EFloat.FromDouble);
                ITransientSolver<EFloat> algorithm;
                if (solver == "TrBdf2")
                {
                    // The inner LU is built without a matrix, right side or guess; only its
                    // configuration is set here. The solver tolerance 4e-8 sits alongside the 1e-8
                    // comparison below.
                    algorithm = new TrBdf2OfHighPrecision { PrecisionContext = Context, Tolerance = 4e-8, InnerLinearEquationSolver = Lu(null, null, null), BufferProviderFactory = BufferProviderFactory };
                }
                else
                {
                    // The same uniformization class serves both cases; IsAccumulated alone chooses
                    // the accumulated result over the instantaneous one.
                    algorithm = new UniformizationOfHighPrecision { PrecisionContext = Context, Tolerance = 1e-10, IsAccumulated = solver == "AccumulatedUniformization", BufferProviderFactory = BufferProviderFactory };
                }
                algorithm.GeneratorMatrix = generator;
                algorithm.Time = time;
                algorithm.ProgressReporter = new NullProgressReporter(solver);
                // The initial distribution puts probability 1 on state 0, which is the starting
                // point the closed forms in ThreeStateChain are matched against.
                algorithm.InitialDistribution = buffers.GetLeftCompatibleVector(generator);
                algorithm.InitialDistribution[0] = EFloat.One;

                algorithm.Execute();

                // The accumulated case is checked against the accumulated closed form, and every
                // other case against the transient one at the same time.
                double[] expected = solver == "AccumulatedUniformization" ? ThreeStateChain.Accumulated(time) : ThreeStateChain.Transient(time);
                Assert.Equal(expected, algorithm.ResultDistribution.Select(x => x.ToDouble()).ToArray(), new Close(1e-8));
            }
        }

        private static ILinearEquationSolver<EFloat> Create(string name, IMatrix<EFloat> q, IBufferProvider buffers)
        {
            // A uniform guess of 1/n per state, divided in Context; for three states each entry is
            // 1/3 rounded to precision 128.
            IVector<EFloat> uniform = Vectors.Set(buffers.GetLeftCompatibleVector(q), Vectors.Constant(q.Rows, EFloat.One.Divide(EFloat.FromInt64(q.Rows), Context)));
            // A zero right side: solvers given q itself look for a vector pi with pi Q = 0.
            IVector<EFloat> zero = Vectors.Constant(q.Columns, EFloat.Zero);
            // Jacobi and Gauss-Seidel take q.ToNormalizedLinearSystem() with this vector from
            // IdentityOfHighPrecision at position Columns - 1 as the right side, rather than the
            // zero vector.
            IVector<EFloat> unit = Vectors.IdentityOfHighPrecision(q.Columns, q.Columns - 1);
            var reporter = new NullProgressReporter(name);
            switch (name)
            {
                case "Power":
                    return new PowerIterationOfHighPrecision { BufferProviderFactory = BufferProviderFactory, PrecisionContext = Context, Matrix = q, RightVector = zero, InitialGuess = uniform, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
                case "Jacobi":
                    return new JacobiIterationOfHighPrecision { BufferProviderFactory = BufferProviderFactory, PrecisionContext = Context, Matrix = q.ToNormalizedLinearSystem(), RightVector = unit, InitialGuess = uniform, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
                case "GaussSeidel":
                    return new GaussSeidelIterationOfHighPrecision { PrecisionContext = Context, Matrix = q.ToNormalizedLinearSystem(), RightVector = unit, InitialGuess = uniform, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
                case "Bicgstab":
                    return new BicgstabIterationOfHighPrecision { BufferProviderFactory = BufferProviderFactory, PrecisionContext = Context, Matrix = q, RightVector = zero, InitialGuess = uniform, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
                case "GBicgstab":
                    return new GBicgstabIterationOfHighPrecision { BufferProviderFactory = BufferProviderFactory, PrecisionContext = Context, Matrix = q, RightVector = zero, InitialGuess = uniform, InnerSolver = Lu(null, null, null), ShadowSpaceSize = 1, MinimizerDegree = 1, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
                case "IdrStab":
                    // The workflow leaves RandomSeed unset; a fixed seed only makes the shadow vector repeatable.
                    return new IdrStabIterationOfHighPrecision { BufferProviderFactory = BufferProviderFactory, PrecisionContext = Context, Matrix = q, RightVector = zero, InitialGuess = uniform, InnerSolver = Lu(null, null, null), ShadowSpaceSize = 1, MinimizerDegree = 1, RandomSeed = 2, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
                case "Lu":
                    return Lu(q, zero, uniform);
                case "GroupGaussSeidel":
                    // The inner Gauss-Seidel gets no matrix here, only a tolerance of 1e-14 and a
                    // cap of 100 iterations.
                    var innerGaussSeidel = new GaussSeidelIterationOfHighPrecision { PrecisionContext = Context, Tolerance = 1e-14, MaxIterations = 100, ProgressReporter = reporter };
                    // The right side must be split into the same blocks as q, which BlockZero
                    // does.
                    return new GroupGaussSeidelIterationOfHighPrecision { BufferProviderFactory = BufferProviderFactory, PrecisionContext = Context, InnerLinearEquationSolver = innerGaussSeidel, Matrix = q, RightVector = BlockZero(q), InitialGuess = uniform, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
                default:
                    // GroupJacobi takes a factory that builds a new LU on every call, and a
                    // DisposingBufferProviderFactory instead of the shared one.
                    return new GroupJacobiIterationOfHighPrecision { BufferProviderFactory = new DisposingBufferProviderFactory(), PrecisionContext = Context, InnerLinearEquationSolverFactory = Factory.Func<ILinearEquationSolver<EFloat>>(() => Lu(null, null, null)), Matrix = q, RightVector = BlockZero(q), InitialGuess = uniform, Tolerance = Tolerance, MaxIterations = MaxIterations, ConvergenceRequired = true, ProgressReporter = reporter };
            }
        }

        /// <summary>
        /// Null arguments are allowed for the nested uses, where only the configuration is set
        /// here.
        /// </summary>
        private static LuLinearEquationSolverOfHighPrecision Lu(IMatrix<EFloat> q, IVector<EFloat> right, IVector<EFloat> guess)
        {
            return new LuLinearEquationSolverOfHighPrecision
            {
                BufferProviderFactory = BufferProviderFactory,
                PrecisionContext = Context,
                Matrix = q,
                RightVector = right,
                InitialGuess = guess,
                ProgressReporter = new NullProgressReporter("LU Solver"),
                LuDecompositionAlgorithm = new LuDecompositionAlgorithmOfHighPrecision { PrecisionContext = Context, ProgressReporter = new NullProgressReporter("LU Decomposition") }
            };
        }

        private static IVector<EFloat> BlockZero(IMatrix<EFloat> q)
        {
            // Splits a zero vector of q.Rows entries by q's column block lengths; blocks of
            // lengths 2 and 1 give [0, 0] and [0]. The cast fails for a generator that is not an
            // IBlockMatrix.
            return Vectors.Constant(q.Rows, EFloat.Zero).Split(((IBlockMatrix<EFloat>)q).ColumnBlockLengths.ToArray());
        }
    }
}
