/*
 * Tests symbolic LU on a 3×3 matrix of parsed expressions in one variable x. The first test
 * decomposes the matrix with Doolittle or Crout and evaluates L and U at x = 4 against hand-worked
 * values. It then multiplies L by U symbolically and checks that the product evaluates back to the
 * matrix. The second test runs the symbolic LU solver and evaluates its result vector at two
 * values of x. This checks that the answer stays an expression in x rather than a single number.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WELSATRO.Analysis.Common;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.SymbolicComputation;
using Xunit;
using ZetaModelChecker.TemporalLogics.Arithmetic;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace WELSATRO.Analysis.Tests
{
    /// <summary>
    /// The symbolic LU of 002 on a generator with one free rate x:
    ///         | -2    1    1 |
    ///     A = |  x  -2x    x |
    ///         |  1    1   -2 |
    /// Doolittle at x = 4: L = [[1,0,0],[-2,1,0],[-1/2,-1/4,1]], U = [[-2,1,1],[0,-6,6],[0,0,0]].
    /// Crout at x = 4: L = [[-2,0,0],[4,-6,0],[1,1.5,0]], U = [[1,-1/2,-1/2],[0,1,-1],[0,0,1]].
    /// pi A = 0: the first two columns give pi0 = x pi1, the last pi2 = x pi1, so with the last
    /// entry fixed to 1 the solution is (1, 1/x, 1): (1, 0.25, 1) at x = 4, (1, 0.5, 1) at x = 2.
    /// </summary>
    public class SymbolicLuTests
    {
        /// <summary>
        /// Each entry is row i, column j of A, given as text for ArithmeticParser.
        /// </summary>
        private static readonly string[,] Entries = { { "-2", "1", "1" }, { "x", "-2*x", "x" }, { "1", "1", "-2" } };

        /// <summary>
        /// Expected L and U are flattened row by row, the same order Evaluate produces.
        /// </summary>
        [Theory]
        [InlineData(DecompositionMethod.Doolittle, new double[] { 1, 0, 0, -2, 1, 0, -0.5, -0.25, 1 }, new double[] { -2, 1, 1, 0, -6, 6, 0, 0, 0 })]
        [InlineData(DecompositionMethod.Crout, new double[] { -2, 0, 0, 4, -6, 0, 1, 1.5, 0 }, new double[] { 1, -0.5, -0.5, 0, 1, -1, 0, 0, 1 })]
        public void DecompositionMultipliesBackToTheMatrix(DecompositionMethod method, double[] l, double[] u)
        {
            // Resets the static Precision.Context before decomposing, since it is shared state.
            Precision.Context = null;
            var decomposition = new SymbolicLuDecompositionAlgorithm
            {
                Constants = ConstantProvider.Double,
                Reduce = EvaluateConstantExpressionsVisitor.ReduceExpression,
                DecompositionMethod = method,
                Matrix = NewMatrix(),
                CancellationToken = CancellationToken.None,
                ProgressReporter = new NullProgressReporter("LU Decomposition")
            };
            decomposition.Execute();

            Assert.Equal(l, Evaluate(decomposition.LMatrix), new Close(1e-12));
            Assert.Equal(u, Evaluate(decomposition.UMatrix), new Close(1e-12));
            IMatrix<Expression> product = Matrices.NewGeneralMatrix<Expression>(3, 3);
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // The product is built with Expression operators. For Doolittle, entry (1,1)
                    // is (-2)(1) + (1)(-6) = -8, which equals -2x at x = 4.
                    product[i, j] = Enumerable.Range(0, 3).Select(k => decomposition.LMatrix[i, k] * decomposition.UMatrix[k, j]).Aggregate((a, b) => a + b);
                }
            }
            // The matrix and the product are compared only after evaluation, because their
            // expression trees need not match in form.
            Assert.Equal(Evaluate(NewMatrix()), Evaluate(product), new Close(1e-12));
        }

        /// <summary>Set up as SymbolicSteadyStateWorkflow.SolveSteadyState does.</summary>
        [Fact]
        public void SolverFindsTheLeftNullVector()
        {
            Precision.Context = null;
            var solver = new SymbolicLuLinearEquationSolver
            {
                Constants = ConstantProvider.Double,
                Reduce = EvaluateConstantExpressionsVisitor.ReduceExpression,
                Matrix = NewMatrix(),
                InitialGuess = Vectors.NewArray(3, (Expression)ConstantValue.Create(0)),
                CancellationToken = CancellationToken.None,
                ProgressReporter = new NullProgressReporter("LU Solver"),
                LuDecompositionAlgorithm = new SymbolicLuDecompositionAlgorithm
                {
                    Constants = ConstantProvider.Double,
                    Reduce = EvaluateConstantExpressionsVisitor.ReduceExpression,
                    CancellationToken = CancellationToken.None,
                    ProgressReporter = new NullProgressReporter("LU Decomposition")
                }
            };
            solver.Execute();

            // The same symbolic vector is checked at x = 4 and again at x = 2, where it gives (1,
            // 1/x, 1).
            Assert.Equal(new[] { 1, 0.25, 1 }, solver.ResultVector.Select(e => Value(e)), new Close(1e-12));
            Assert.Equal(new[] { 1, 0.5, 1 }, solver.ResultVector.Select(e => Value(e, 2)), new Close(1e-12));
        }

        private static IMatrix<Expression> NewMatrix()
        {
            IMatrix<Expression> matrix = Matrices.NewGeneralMatrix<Expression>(3, 3);
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    matrix[i, j] = ArithmeticParser.Parse(Entries[i, j]);
                }
            }
            return matrix;
        }

        private static double[] Evaluate(IMatrix<Expression> matrix)
        {
            // n / 3 and n % 3 walk the nine entries row by row.
            return Enumerable.Range(0, 9).Select(n => Value(matrix[n / 3, n % 3])).ToArray();
        }

        private static double Value(Expression expression, double x = 4)
        {
            // No integer values are bound, and x defaults to 4, the value the hand-worked L and U
            // use.
            return EvaluateConstantExpressionsVisitor.ReduceExpressionToDouble(new Dictionary<string, int>(), new Dictionary<string, double> { { "x", x } }, expression);
        }
    }
}
