/*
 * Solves A x = b with an IDR(s)stab-style Krylov iteration that overwrites the caller's initial
 * guess. DoExecute first builds s random shadow vectors P and an initial block of s search
 * directions from the starting residual. Each outer iteration then runs l dimension-reducing
 * steps, which project against P through small s-by-s systems, and then a polynomial step whose l
 * coefficients come from least squares over the residual stack v. Every small dense system goes to
 * InnerSolver through Solve. The loop ends when the completion check on the residual succeeds or a
 * new direction collapses.
 */
namespace WELSATRO.Analysis.Markovian.Steadystate
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using WELSATRO.Analysis.Common.Algorithm;
    using WELSATRO.Analysis.Common.Algorithm.Metadata;
    using WELSATRO.Analysis.Common.Factory;
    using WELSATRO.Analysis.Common.Math;
    using WELSATRO.Analysis.Common.Math.Matrix;
    using WELSATRO.Analysis.Common.Math.Vector;


    /// <summary>
    /// Implements an IDR(s)stab solver with dimension reducing and BiCGstab-style polynomials on a proper subspace.
    /// </summary>
    public class IdrStabIteration : AbstractIterativeSolver, ILinearEquationSolver<double>
    {
        /// <summary>
        /// Holds the L2 norm of the residual v[0], once after setup and once per completed outer
        /// iteration. It is cleared at the start of each run, so it describes only the latest
        /// execution, and an early exit from a collapsed direction adds no final entry.
        /// </summary>
        private readonly List<double> residualNorms = new List<double>();

        /// <summary>
        /// Value of property <see cref="ShadowSpaceSize" />.
        /// </summary>
        private int s = 1;

        /// <summary>
        /// Value of property <see cref="MinimizerDegree" />.
        /// </summary>
        private int l = 1;

        #region Public Properties

        /// <inheritdoc />
        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        /// <inheritdoc />
        public IMatrix<double> Matrix { get; set; }

        /// <inheritdoc />
        [Optional]
        public IVector<double> RightVector { get; set; }

        /// <inheritdoc />
        public IVector<double> InitialGuess { get; set; }

        /// <inheritdoc />
        public IReadOnlyList<double> ResidualNorms
        {
            get
            {
                return residualNorms;
            }
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the dimension of the shadow space. This is the dimension of the subspace where the
        /// residuals are kept collinear. A higher values usually indicates faster convergence at higher CPU and memory
        /// cost.
        /// </summary>
        [Input]
        public int ShadowSpaceSize
        {
            get
            {
                return s;
            }

            set
            {
                // Both s and l size the work arrays: DoExecute allocates 2*s*(l+2) + (l+1) + 3*s
                // vectors of the problem size, so s = 2 and l = 1 give 12 + 2 + 6 = 20 buffers.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value", "Shadow space size must be at least 1");
                }

                s = value;
            }
        }

        /// <summary>
        /// Gets or sets the degree of the minimization polynomials. A higher values usually indicates faster
        /// convergence at higher CPU and memory cost.
        /// Using <c>l == 1</c> makes IDR(s)stab become IDR(s)-BiCGstab with a dimensional reduction procedure.
        /// </summary>
        [Input]
        public int MinimizerDegree
        {
            get
            {
                return l;
            }

            set
            {
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value", "Minimizer polynomial degree must be at least 1");
                }

                l = value;
            }
        }

        /// <summary>
        /// Provides a seed for the random generator. If it's not given a random seed will be used for random
        /// generation.
        /// </summary>
        [Input]
        public int? RandomSeed { get; set; }

        /// <summary>
        /// Gets the inner solver that is used for solving the <c>s x s</c> projection problem. It must accept an
        /// initial guess from which it will start the search for a solution.
        /// </summary>
        [Dependency]
        [ProvidedInputs("Matrix", "RightVector", "InitialGuess")]
        public ILinearEquationSolver<double> InnerSolver { get; set; }

        /// <inheritdoc />
        public IVector<double> ResultVector
        {
            get
            {
                // The iterate is updated directly in InitialGuess, so the caller's starting vector
                // is overwritten and becomes the result.
                return InitialGuess;
            }
        }
        #endregion

        #region Protected Members

        /// <inheritdoc />
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        protected override void DoExecute()
        {
            residualNorms.Clear();
            using (IBufferProvider bufferProvider = BufferProviderFactory.Make())
            {
                // r and w each hold l+2 blocks of s vectors, because block k+1 receives A times
                // block k for k up to l, and the polynomial update of r[1] reads r[l+1].
                IVector<double>[][] r = new IVector<double>[l + 2][];
                IVector<double>[][] w = new IVector<double>[l + 2][];
                IVector<double>[] v = new IVector<double>[l + 1];
                IVector<double>[] V = new IVector<double>[l];
                for (int k = 0; k <= l + 1; k++)
                {
                    r[k] = new IVector<double>[s];
                    w[k] = new IVector<double>[s];
                    for (int j = 0; j < s; j++)
                    {
                        r[k][j] = bufferProvider.GetCompatibleVector(InitialGuess);
                        w[k][j] = bufferProvider.GetCompatibleVector(InitialGuess);
                    }
                }

                for (int k = 0; k <= l; k++)
                {
                    v[k] = bufferProvider.GetCompatibleVector(InitialGuess);
                }

                // V owns no storage: V[k] refers to the same vector as v[k+1], so the
                // least-squares step reads the current residual images directly.
                for (int k = 0; k < l; k++)
                {
                    V[k] = v[k + 1];
                }

                IVector<double>[] u = new IVector<double>[s];
                IVector<double>[] z = new IVector<double>[s];
                for (int j = 0; j < s; j++)
                {
                    u[j] = bufferProvider.GetCompatibleVector(InitialGuess);
                    z[j] = bufferProvider.GetCompatibleVector(InitialGuess);
                }

                IVector<double>[] P = new IVector<double>[s];
                // A fixed RandomSeed makes the shadow vectors P reproducible between runs; without
                // one, each run draws a different P.
                Random random = RandomSeed.HasValue ? new Random(RandomSeed.Value) : new Random();
                for (int i = 0; i < s; i++)
                {
                    P[i] = bufferProvider.GetCompatibleVector(InitialGuess);
                    double sum = 0;
                    for (int j = 0; j < P[i].Length; j++)
                    {
                        // Box-Muller transform: two uniform draws give one standard normal sample.
                        double n = Math.Sqrt(-2 * Math.Log(random.NextDouble())) * Math.Sin(2 * Math.PI * random.NextDouble());
                        P[i][j] = n;
                        sum += n;
                    }

                    // Subtracting the mean makes each P column sum to zero. The later
                    // orthogonalization only subtracts multiples of earlier zero-sum columns, so
                    // the zero sum is kept.
                    P[i].Add(Vectors.Constant<double>(InitialGuess.Length, -sum / InitialGuess.Length), 1);
                    for (int j = 0; j < i; j++)
                    {
                        // Modified Gram-Schmidt against the already normalized earlier columns,
                        // followed by the normalization below, gives P orthogonal unit-length
                        // columns up to rounding.
                        P[i].Add(P[j], -P[i].ScalarProduct(P[j]));
                    }

                    P[i].Scale(1 / Vectors.L2Norm(P[i]));
                }

                // Initialize
                Vectors.Set(v[0], RightVector);
                // v[0] now holds the starting residual b - A x.
                Matrix.AccumulateMultiplyFromLeft(InitialGuess, v[0], -1);
                residualNorms.Add(Vectors.L2Norm(v[0]));
                // Builds the initial search block. r[0] gets the residual and its successive
                // images under A, orthonormalized column by column, and r[1][i] always equals A
                // r[0][i]. u[i] receives the matching combination of -x and earlier r[0] columns.
                for (int i = 0; i < s; i++)
                {
                    if (i == 0)
                    {
                        // The two-argument Scale writes -x into u[0] and leaves the iterate itself
                        // unchanged.
                        ResultVector.Scale(-1, u[0]);
                        Vectors.Set(r[0][0], v[0]);
                    }
                    else
                    {
                        Vectors.Set(u[i], r[0][i - 1]);
                        // Column i starts from A times the previous column, which r[1][i-1]
                        // already holds, so no extra matrix product is needed.
                        Vectors.Set(r[0][i], r[1][i - 1]);
                    }

                    Matrix.MultiplyFromLeft(r[0][i], r[1][i]);
                    // Because the earlier r[0] columns have unit norm, alpha is the exact
                    // projection coefficient. Applying the same alpha to u and r[1] keeps r[1][i]
                    // = A r[0][i].
                    for (int j = 0; j < i; j++)
                    {
                        double alpha = r[0][j].ScalarProduct(r[0][i]);
                        u[i].Add(u[j], -alpha);
                        r[0][i].Add(r[0][j], -alpha);
                        r[1][i].Add(r[1][j], -alpha);
                    }

                    double n2 = Vectors.L2Norm(r[0][i]);
                    u[i].Scale(1 / n2);
                    r[0][i].Scale(1 / n2);
                    r[1][i].Scale(1 / n2);
                }

                IMatrix<double> F = Matrices.NewGeneralMatrix<double>(s, s);
                IVector<double> h = Vectors.NewDoubleArray(s);
                IVector<double> c = Vectors.NewDoubleArray(s);
                IVector<double> temp = Vectors.NewDoubleArray(s);
                IMatrix<double> T = Matrices.NewGeneralMatrix<double>(l, l);
                IVector<double> tr = Vectors.NewDoubleArray(l);
                IVector<double> gamma = Vectors.NewDoubleArray(l);

                long it;
                // The loop tests the L1 norm of the residual, while residualNorms records its L2
                // norm. The check runs first with it = 0, so no iteration runs if the starting
                // residual already passes.
                for (it = 0; !CheckCompletionAndReport(v[0].L1Norm(), it); it++)
                {
                    // Minimization part
                    for (int k = 1; k <= l; k++)
                    {
                        // Compute initial values for c (624)
                        // Orthogonalize all s columns of the block vector r[k]
                        // by subtracting multiples of the columns of the block vector r0 (625)
                        // Update iterate and residual
                        ScalarProductMatrix(r[k], P, F);
                        // F[i,j] = r[k][i]·P[j] and h[i] = v[k-1]·P[i], and c solves F c = h. The
                        // same coefficients move the iterate along r[0] and subtract the matching
                        // A-images r[j+1] from each v[j] with j < k.
                        ScalarProductVector(v[k - 1], P, h);
                        Solve(F, h, c);
                        for (int i = 0; i < s; i++)
                        {
                            ResultVector.Add(r[0][i], c[i]);
                            for (int j = 0; j < k; j++)
                            {
                                v[j].Add(r[j + 1][i], -c[i]);
                            }
                        }

                        // Update last block
                        Matrix.MultiplyFromLeft(v[k - 1], v[k]);

                        // Column-by-column, orthogonalize the vector A(j)rk with respect to all s columns of the block vector r0 and vector u
                        for (int j = 0; j < s; j++)
                        {
                            // The new block w grows like the initial one. Column 0 starts from -x
                            // and the residual stack v[0..k], and each later column shifts the
                            // previous column's stack up by one power of A. z tracks the
                            // iterate-side counterpart of each column.
                            if (j == 0)
                            {
                                ResultVector.Scale(-1, z[0]);
                                for (int i = 0; i <= k; i++)
                                {
                                    Vectors.Set(w[i][0], v[i]);
                                }
                            }
                            else
                            {
                                Vectors.Set(z[j], w[0][j - 1]);
                                for (int i = 0; i <= k; i++)
                                {
                                    Vectors.Set(w[i][j], w[i + 1][j - 1]);
                                }
                            }

                            // F still holds the matrix built from the current r[k] at the top of
                            // this step, so it is reused. temp solves F temp = the P-projections
                            // of w[k][j], and those multiples of u and of each block r[i] are
                            // removed from z[j] and w[i][j].
                            ScalarProductVector(w[k][j], P, h);
                            Solve(F, h, temp);
                            for (int i = 0; i < s; i++)
                            {
                                z[j].Add(u[i], -temp[i]);
                            }

                            for (int i = 0; i <= k; i++)
                            {
                                for (int n = 0; n < s; n++)
                                {
                                    w[i][j].Add(r[i][n], -temp[n]);
                                }
                            }

                            // w[k+1][j] is formed before the orthogonalization, so the same alpha
                            // combinations below keep it equal to A w[k][j].
                            Matrix.MultiplyFromLeft(w[k][j], w[k + 1][j]);
                            for (int i = 0; i < j; i++)
                            {
                                double alpha = w[k][j].ScalarProduct(w[k][i]);
                                z[j].Add(z[i], -alpha);
                                for (int n = 0; n <= k + 1; n++)
                                {
                                    w[n][j].Add(w[n][i], -alpha);
                                }
                            }

                            double norm = Vectors.L2Norm(w[k][j]);
                            // A norm below Tolerance means the new direction has vanished. z[j] is
                            // then taken as a homogeneous solution and rescaled to sum to 1; for
                            // example, z = (2, 6) gives x = (0.25, 0.75). The method returns
                            // without recording a residual norm.
                            if (norm < Tolerance)
                            {
                                // Vector is approximately 0
                                // Finish last steps and exit earlier
                                double n1 = z[j].Sum();
                                z[j].Scale(1 / n1, ResultVector);
                                ProgressReporter.ReportMessage(
                                    ReportMessageLevel.Trace,
                                    "V[{0}]-space has collapsed at the [{1}]th basis vector with L2-norm = {2}",
                                    k,
                                    j,
                                    norm);
                                ProgressReporter.ReportMessage(
                                    ReportMessageLevel.Debug,
                                    "Early exit at iteration {0} from homogenous solution with sum = {1}",
                                    it,
                                    n1);

                                return;
                            }

                            z[j].Scale(1 / norm);
                            for (int i = 0; i <= k + 1; i++)
                            {
                                w[i][j].Scale(1 / norm);
                            }
                        }

                        // Switch r with w and z with u
                        IVector<double>[][] tempBuilder = w;
                        // Only array references are exchanged. The freshly built w becomes r, and
                        // the old r storage is refilled as w in the next step; V refers to v and
                        // is unaffected.
                        w = r;
                        r = tempBuilder;
                        IVector<double>[] temp1 = z;
                        z = u;
                        u = temp1;
                    }

                    // Polynomial part
                    // Construct T and t
                    ScalarProductMatrix(V, V, T);
                    // T is the Gram matrix of v[1..l] and tr holds the projections of v[0] onto
                    // them. gamma therefore solves the normal equations for minimizing the L2 norm
                    // of v[0] minus the sum of gamma[j] v[j+1].
                    ScalarProductVector(v[0], V, tr);

                    // Solve equation to obtain gamma
                    Solve(T, tr, gamma);

                    // Update
                    // Compute new u and v for the next iteration
                    for (int j = 0; j < l; j++)
                    {
                        // u must be updated before r[0] changes below, because its j = 0 term
                        // reads the old r[0].
                        for (int i = 0; i < s; i++)
                        {
                            u[i].Add(r[j][i], -gamma[j]);
                        }
                    }

                    for (int j = 0; j < l; j++)
                    {
                        // At j = 0 the iterate must take the old v[0] before the next line reduces
                        // it; swapping these two lines would change the result.
                        ResultVector.Add(v[j], gamma[j]);
                        v[0].Add(v[j + 1], -gamma[j]);
                        for (int i = 0; i < s; i++)
                        {
                            r[0][i].Add(r[j + 1][i], -gamma[j]);
                        }
                    }

                    for (int j = 0; j < l; j++)
                    {
                        for (int i = 0; i < s; i++)
                        {
                            // This loop reads r[j+2] up to r[l+1], the extra block allocated for
                            // this update.
                            r[1][i].Add(r[j + 2][i], -gamma[j]);
                        }
                    }

                    residualNorms.Add(Vectors.L2Norm(v[0]));
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Fills targetMatrix[i, j] with leftVectors[i]·rightVectors[j]. The target must be at
        /// least leftVectors.Length by rightVectors.Length.
        /// </summary>
        private static void ScalarProductMatrix(IVector<double>[] leftVectors, IVector<double>[] rightVectors, IMatrix<double> targetMatrix)
        {
            for (int i = 0; i < leftVectors.Length; i++)
            {
                for (int j = 0; j < rightVectors.Length; j++)
                {
                    targetMatrix[i, j] = leftVectors[i].ScalarProduct(rightVectors[j]);
                }
            }
        }

        /// <summary>
        /// Sets targetVector[i] to leftVector·rightVectors[i]. The target needs at least
        /// rightVectors.Length entries.
        /// </summary>
        private static void ScalarProductVector(IVector<double> leftVector, IVector<double>[] rightVectors, IVector<double> targetVector)
        {
            for (int i = 0; i < rightVectors.Length; i++)
            {
                targetVector[i] = leftVector.ScalarProduct(rightVectors[i]);
            }
        }

        /// <summary>
        /// result doubles as the inner solver's initial guess, so the previous contents of c, temp
        /// or gamma seed each solve. Solvers that write into their initial guess, as those in this
        /// document do, leave the answer there. The InnerSolver inputs are overwritten on every
        /// call.
        /// </summary>
        private void Solve(IMatrix<double> matrix, IVector<double> rightHandSide, IVector<double> result)
        {
            InnerSolver.Matrix = matrix;
            InnerSolver.RightVector = rightHandSide;
            InnerSolver.InitialGuess = result;
            InnerSolver.Execute();
            if (result.Any(v => double.IsNaN(v) || Math.Abs(v) > 1e+10))
            {
                // No solution to projection, this is very nearly
                // an exact solution to the original system of equations
            }
        }
        #endregion
    }
}
