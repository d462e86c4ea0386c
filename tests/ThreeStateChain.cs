using System;
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using Xunit;

// The solvers read the process-wide OperationContext.Default and Precision.Context, which the
// tests reconfigure, so no two tests may run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WELSATRO.Analysis.Tests
{
    /// <summary>
    /// The chain every numeric test runs on, worked out by hand:
    ///
    ///         | -2   1   1 |     rates 0->1: 1, 0->2: 1, 1->0: 4, 1->2: 4, 2->1: 1
    ///     Q = |  4  -8   4 |
    ///         |  0   1  -1 |
    ///
    /// pi Q = 0 with sum 1 gives pi = (2/9, 1/9, 2/3). det(Q - xI) = -x (x + 2)(x + 9); the left
    /// eigenvectors are a = (5, 0, -5)/7 for -2 and b = (4, -7, 3)/63 for -9, and e0 - pi = a + b, so
    /// starting in state 0
    ///     pi(t) = pi + a e^(-2t) + b e^(-9t)
    ///     integral of pi(s) over [0, t] = pi t + a (1 - e^(-2t))/2 + b (1 - e^(-9t))/9.
    /// The chain was picked so that every solver converges on it: the jump chain is aperiodic
    /// (cycles 0-1-0 and 0-2-1-0), Jacobi and Gauss-Seidel on the normalized system contract (by
    /// 0.70 and 0.50), and the uniformized chain I + Q/8 mixes slowly enough (0.75) that
    /// uniformization runs to its right truncation point.
    /// </summary>
    internal static class ThreeStateChain
    {
        public static readonly double[] SteadyState = { 2.0 / 9, 1.0 / 9, 2.0 / 3 };

        private static readonly double[,] Rates = { { 0, 1, 1 }, { 4, 0, 4 }, { 0, 1, 0 } };
        private static readonly double[] A = { 5.0 / 7, 0, -5.0 / 7 };
        private static readonly double[] B = { 4.0 / 63, -7.0 / 63, 3.0 / 63 };

        public static double[] Transient(double t)
        {
            return Enumerable.Range(0, 3).Select(i => SteadyState[i] + A[i] * Math.Exp(-2 * t) + B[i] * Math.Exp(-9 * t)).ToArray();
        }

        public static double[] Accumulated(double t)
        {
            return Enumerable.Range(0, 3).Select(i => SteadyState[i] * t + A[i] * (1 - Math.Exp(-2 * t)) / 2 + B[i] * (1 - Math.Exp(-9 * t)) / 9).ToArray();
        }

        /// <summary>
        /// Builds Q as the explicit composers do: sparse off-diagonal rates, the diagonal from
        /// multiplying by -1, then ToMatrixWithDiagonal. With blocks, every state is its own block
        /// (two blocks would make group Jacobi oscillate with eigenvalue -1).
        /// </summary>
        public static IMatrix<T> Generator<T>(IBufferProvider buffers, Func<double, T> number, bool blocks = false)
        {
            if (!blocks)
            {
                ISparseMatrix<T> rates = buffers.GetSparseMatrix<T>(3, 3);
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        if (Rates[i, j] != 0)
                        {
                            rates[i, j] = number(Rates[i, j]);
                        }
                    }
                }
                IVector<T> diagonal = buffers.GetVector<T>(3);
                rates.MultiplyFromRight(Vectors.Constant(3, number(-1)), diagonal);
                return rates.ToMatrixWithDiagonal(diagonal);
            }

            var parts = new IMatrix<T>[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    parts[i, j] = buffers.GetSparseMatrix<T>(1, 1);
                    if (Rates[i, j] != 0)
                    {
                        parts[i, j][0, 0] = number(Rates[i, j]);
                    }
                }
            }
            IBlockMatrix<T> matrix = Matrices.FromBlocks(parts);
            IBlockVector<T> blockDiagonal = buffers.GetVector<T>(3).Split(matrix.RowBlockLengths.ToArray());
            matrix.MultiplyFromRight(Vectors.Constant(3, number(-1)).Split(matrix.ColumnBlockLengths.ToArray()), blockDiagonal);
            return matrix.ToMatrixWithDiagonal(blockDiagonal);
        }
    }

    /// <summary>
    /// Compares numbers up to an absolute tolerance, for Assert.Equal over whole vectors.
    /// </summary>
    internal sealed class Close : IEqualityComparer<double>
    {
        private readonly double tolerance;

        public Close(double tolerance)
        {
            this.tolerance = tolerance;
        }

        public bool Equals(double x, double y)
        {
            return Math.Abs(x - y) <= tolerance;
        }

        public int GetHashCode(double value)
        {
            return 0;
        }
    }
}
