/*
 * Solves a square linear system iteratively and accumulates the solution directly in InitialGuess.
 * It starts from the residual of the initial guess and builds s orthonormal directions from
 * repeated Matrix products. It also draws s random shadow vectors p whose entries sum to zero.
 * Each cycle runs l inner steps, and each step solves small s-by-s systems of inner products
 * against p through InnerSolver. A closing polynomial step then minimizes the residual over the l
 * stored Matrix powers. The loop ends when CheckCompletionAndReport accepts the L1 norm of the
 * residual r_vectors[0].
 */
namespace WELSATRO.Analysis.Markovian.Steadystate {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using WELSATRO.Analysis.Common.Algorithm;
    using WELSATRO.Analysis.Common.Algorithm.Metadata;
    using Common.Factory;
    using WELSATRO.Analysis.Common.Math;
    using WELSATRO.Analysis.Common.Math.Vector;
    using WELSATRO.Analysis.Common.Math.Matrix;

    /// <summary>
    /// Every vector and matrix update keeps r_vectors[0] equal to the right side minus the Matrix
    /// product of ResultVector. Whenever ResultVector gains gamma times u, the residual loses gamma
    /// times the stored Matrix image of u.
    /// </summary>
    public class GBicgstabIteration : AbstractIterativeSolver, ILinearEquationSolver<double> {
        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        public IMatrix<double> Matrix { get; set; }
        [Optional]
        public IVector<double> RightVector { get; set; }
        public IVector<double> InitialGuess { get; set; }

        /// <summary>
        /// s is the shadow space size and l is the minimizer degree. Both default to 1, and the
        /// setters reject anything smaller, because the arrays below are sized s, l and l - 1.
        /// </summary>
        private int s = 1, l = 1;

        /// <summary>
        /// The number of shadow vectors to use.
        /// </summary>
        [Input]
        public int ShadowSpaceSize {
            get { return s; }
            set {
                if (value < 1) {
                    throw new ArgumentOutOfRangeException("value", "Shadow space size must be at least 1");
                }
                s = value;
            }
        }
        /// <summary>
        /// The polynomial degree of the minimizer polynomial to construct at each step. Must be at least 1.
        /// </summary>
        [Input]
        public int MinimizerDegree {
            get { return l; }
            set {
                if (value < 1) {
                    throw new ArgumentOutOfRangeException("value", "Minimizer polynomial degree must be at least 1");
                }
                l = value;
            }
        }
        /// <summary>
        /// The inner solver that is used to solve square linear equations at intermediate stages.
        /// </summary>
        [Dependency, ProvidedInputs("Matrix", "RightVector", "InitialGuess")]
        public ILinearEquationSolver<double> InnerSolver { get; set; }

        /// <summary>
        /// The solution is written into the caller's InitialGuess object rather than into a
        /// separate vector.
        /// </summary>
        public IVector<double> ResultVector => InitialGuess;

        /// <summary>
        /// Executes this algorithm.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        protected override void DoExecute() {
            // A zero right side with a zero initial guess is already solved; a zero starting
            // residual cannot be normalized below. Otherwise CheckCompletionAndReport stops the loop.
            bool returnImmediately = RightVector == null || RightVector.L1Norm() < (Tolerance ?? double.Epsilon);
            if (returnImmediately && InitialGuess.L1Norm() == 0) {
                return;
            }

            // Every buffer vector comes from this provider and is used only inside the using
            // block.
            using(IBufferProvider bufferProvider = BufferProviderFactory.Make()) {
                // the vectors r_0, A*r_0, A^2*r_0, ..., A^(l-1)*r_0
                // IVector[l][0], IVector[l-1][1], ..., IVector[l-n][n]
                IVector<double>[][] u_vectors = new IVector<double>[l + 1][];
                // the vectors r^~_0, r^~_1, ..., r^~_(l-1)
                IVector<double>[] r_vectors = new IVector<double>[l + 1];

                // Allocates l + 1 rows because the loops below index u_vectors[n + 1] and
                // r_vectors[n + 1] with n up to l - 1.
                for(int n = 0; n <= l; n++) {
                    u_vectors[n] = new IVector<double>[s];
                    for(int m = 0; m < s; m++) {
                        u_vectors[n][m] = bufferProvider.GetCompatibleVector<double>(InitialGuess);
                    }

                    r_vectors[n] = bufferProvider.GetCompatibleVector<double>(InitialGuess);
                }

                // A null RightVector is treated as a zero right side. The next line subtracts the
                // Matrix product of the initial guess, which leaves the starting residual in
                // r_vectors[0].
                Vectors.Set(r_vectors[0], RightVector ?? Vectors.Constant(InitialGuess.Length, 0.0));
                Matrix.AccumulateMultiplyFromLeft(InitialGuess, r_vectors[0], -1);
                // Seeds u_vectors[0] with the residual and its successive Matrix products. With s
                // = 3 these are r, then A r normalized, then A times that normalized.
                Vectors.Set(u_vectors[0][0], r_vectors[0]);
                for(int m = 1; m < s; m++) {
                    Matrix.MultiplyFromLeft(u_vectors[0][m - 1], u_vectors[0][m]);
                    u_vectors[0][m].Scale(1 / Vectors.L2Norm(u_vectors[0][m]));
                }

                // Modified Gram-Schmidt: each vector is normalized and then projected out of every
                // later vector, so the s directions become orthonormal. With s = 1 this only
                // normalizes.
                for(int m = 0; m < s; m++) {
                    u_vectors[0][m].Scale(1 / Vectors.L2Norm(u_vectors[0][m]));
                    for(int n = m + 1; n < s; n++) {
                        u_vectors[0][n].Add(u_vectors[0][m], -u_vectors[0][n].ScalarProduct(u_vectors[0][m]));
                    }
                }
                // u_vectors[1][n] holds the Matrix image of u_vectors[0][n], and the residual
                // updates below depend on that pairing.
                for(int n = 0; n < s; n++) {
                    Matrix.MultiplyFromLeft(u_vectors[0][n], u_vectors[1][n]);
                }

                IVector<double>[] p_vectors = new IVector<double>[s];
                // The generator is unseeded, so the shadow vectors, and with them the iteration
                // path, can differ between runs.
                Random randomGenerator = new Random();
                for(int n = 0; n < s; n++) {
                    p_vectors[n] = bufferProvider.GetCompatibleVector<double>(InitialGuess);
                    double sum = 0;
                    for(int m = 0; m < p_vectors[n].Length; m++) {
                        // Box-Muller transform: two uniform draws produce one standard normal
                        // sample.
                        double randomValue = Math.Sqrt(-2 * Math.Log(randomGenerator.NextDouble())) * Math.Sin(2 * Math.PI * randomGenerator.NextDouble());
                        p_vectors[n][m] = randomValue;
                        sum += randomValue;
                    }

                    // make vectors stochastic (sum of entries 0)
                    p_vectors[n].Add(Vectors.Constant(InitialGuess.Length, -sum / InitialGuess.Length), 1);
                }

                // normalize p_vectors
                for(int m = 0; m < s; m++) {
                    // Subtracting the mean before orthonormalizing matters, because linear
                    // combinations of zero-sum vectors still sum to zero. The orthonormal p
                    // vectors therefore keep that property.
                    p_vectors[m].Scale(1 / Vectors.L2Norm(p_vectors[m]));
                    // construct orthonormal basis for of p
                    for(int n = m + 1; n < s; n++) {
                        p_vectors[n].Add(p_vectors[m], -p_vectors[n].ScalarProduct(p_vectors[m]));
                    }
                }

                // save_matrix is scratch space for the bordered solves. omega_vector has length l
                // - 1, so it is empty when l = 1.
                IMatrix<double> alpha_matrix = Matrices.NewGeneralMatrix<double>(s, s);
                IMatrix<double> save_matrix = Matrices.NewGeneralMatrix<double>(s, s);
                IVector<double> beta_vector = Vectors.NewDoubleArray(s);
                IVector<double> gamma_vector = Vectors.NewDoubleArray(s);
                IMatrix<double> omega_matrix = Matrices.NewGeneralMatrix<double>(l, l);
                IVector<double> tau_vector = Vectors.NewDoubleArray(l);
                IVector<double> theta_vector = Vectors.NewDoubleArray(l);
                IVector<double> c_vector = Vectors.NewDoubleArray(l);
                IVector<double> omega_vector = Vectors.NewDoubleArray(l - 1);

                // This is the first projection step. alpha[n, m] is (A u_n)·p_m and beta is r·p.
                // Solving for gamma and removing gamma times A u from the residual makes the new
                // residual orthogonal to every p.
                ScalarProductMatrix(u_vectors[1], p_vectors, alpha_matrix);
                ScalarProductVector(r_vectors[0], p_vectors, beta_vector);
                Solve(alpha_matrix, beta_vector, gamma_vector);

                for(int n = 0; n < s; n++) {
                    r_vectors[0].Add(u_vectors[1][n], -gamma_vector[n]);
                    ResultVector.Add(u_vectors[0][n], gamma_vector[n]);
                }

                // r_vectors[1] becomes the Matrix image of the updated residual. The first cycle
                // therefore already has the data that its skipped step 0 would compute.
                Matrix.MultiplyFromLeft(r_vectors[0], r_vectors[1]);

                // omega tilde
                double zeta_tilde = -1;

                // The counter grows by (s + 1) * l per cycle, for example 4 when s = 1 and l = 2.
                // It is the value passed to CheckCompletionAndReport.
                for(long iterations = 0; !CheckCompletionAndReport(r_vectors[0].L1Norm(), iterations); iterations += (s + 1) * l) {
                    // zeta_tilde is -1 on the first pass, so the scale is by 1 then; later passes
                    // scale alpha by minus the last polynomial coefficient, matching the update of
                    // u_vectors at the end of the cycle.
                    alpha_matrix.Scale(-zeta_tilde);

                    for(int n = 0; n < l; n++) {
                        // Step 0 of the first cycle was already done before the loop.
                        if(iterations == 0 && n == 0) continue;

                        // beta holds the projections of the current residual power r_n onto the
                        // shadow vectors.
                        ScalarProductVector(r_vectors[n], p_vectors, beta_vector);
                        for(int m = 0; m < s; m++) {
                            if(m == 0) {
                                // For the first direction, gamma expresses r_k minus a combination
                                // of the old directions. This rebuilds u_vectors[k][0] for every
                                // stored power k up to n.
                                Solve(alpha_matrix, beta_vector, gamma_vector);
                                for(int k = 0; k <= n; k++) {
                                    u_vectors[k][0].Scale(-gamma_vector[0]);
                                    u_vectors[k][0].Add(r_vectors[k], 1);
                                    for(int j = 1; j < s; j++) {
                                        u_vectors[k][0].Add(u_vectors[k][j], -gamma_vector[j]);
                                    }
                                }
                            } else {
                                // For later directions, alpha is copied and row m - 1 is replaced
                                // by beta. The right side is the old row m - 1. The resulting
                                // gamma mixes the Matrix image of direction m - 1, the residual
                                // and the other directions into the new direction m.
                                Matrices.Set(save_matrix, alpha_matrix);
                                Vectors.Set(save_matrix.GetRow(m - 1), beta_vector);
                                Solve(save_matrix, alpha_matrix.GetRow(m - 1), gamma_vector);

                                for(int k = 0; k <= n; k++) {
                                    u_vectors[k][m].Scale(-gamma_vector[m]);
                                    u_vectors[k][m].Add(u_vectors[k + 1][m - 1], 1);
                                    u_vectors[k][m].Add(r_vectors[k], -gamma_vector[m - 1]);
                                    for(int j = 0; j < m - 1; j++) {
                                        u_vectors[k][m].Add(u_vectors[k + 1][j], -gamma_vector[j]);
                                    }
                                    for(int j = m + 1; j < s; j++) {
                                        u_vectors[k][m].Add(u_vectors[k][j], -gamma_vector[j]);
                                    }
                                }
                            }
                            // After each direction is rebuilt, its next Matrix power is computed
                            // and row m of alpha is refreshed with its projections onto p. The
                            // following m therefore solves against updated values.
                            Matrix.MultiplyFromLeft(u_vectors[n][m], u_vectors[n + 1][m]);
                            ScalarProductVector(u_vectors[n + 1][m], p_vectors, alpha_matrix.GetRow(m));
                        }

                        // Removes the span of the new directions from every residual power up to
                        // n. ResultVector gains the same gamma on u_vectors[0], which keeps the
                        // residual consistent.
                        Solve(alpha_matrix, beta_vector, gamma_vector);
                        for(int m = 0; m <= n; m++) {
                            for(int k = 0; k < s; k++) {
                                r_vectors[m].Add(u_vectors[m + 1][k], -gamma_vector[k]);
                            }
                        }
                        for(int m = 0; m < s; m++) {
                            ResultVector.Add(u_vectors[0][m], gamma_vector[m]);
                        }
                        // Extends the residual sequence by one more Matrix power for the next
                        // step.
                        Matrix.MultiplyFromLeft(r_vectors[n], r_vectors[n + 1]);
                    }

                    // Modified Gram-Schmidt on r_1 to r_l. omega_matrix holds the projection
                    // coefficients and tau holds squared norms. theta[m - 1] is the coefficient of
                    // r_0 along the orthogonalized r_m. With l = 1: tau[0] = r1·r1 and theta[0] =
                    // r1·r0 / tau[0].
                    for(int m = 1; m <= l; m++) {
                        for(int n = 1; n < m; n++) {
                            omega_matrix[n - 1, m - 1] = r_vectors[n].ScalarProduct(r_vectors[m]) / tau_vector[n - 1];
                            r_vectors[m].Add(r_vectors[n], -omega_matrix[n - 1, m - 1]);
                        }
                        tau_vector[m - 1] = r_vectors[m].ScalarProduct(r_vectors[m]);
                        theta_vector[m - 1] = r_vectors[m].ScalarProduct(r_vectors[0]) / tau_vector[m - 1];
                    }

                    // Back substitution through the unit upper-triangular omega_matrix gives the
                    // polynomial coefficients c. The top coefficient becomes zeta_tilde, which
                    // scales alpha in the next cycle. With l = 1, c[0] = theta[0].
                    c_vector[l - 1] = theta_vector[l - 1];
                    zeta_tilde = c_vector[l - 1];
                    for(int m = l - 2; m >= 0; m--) {
                        c_vector[m] = theta_vector[m];
                        for(int n = m + 1; n < l; n++) {
                            c_vector[m] -= omega_matrix[m, n] * c_vector[n];
                        }
                    }
                    // omega_vector maps the orthogonalized residuals back to the coefficients that
                    // must be added to ResultVector. When l = 1 the loop does not run.
                    for(int m = 0; m < l - 1; m++) {
                        omega_vector[m] = c_vector[m + 1];
                        for(int n = m + 1; n < l - 1; n++) {
                            omega_vector[m] = omega_vector[m] + omega_matrix[m, n] * c_vector[n + 1];
                        }
                    }

                    // This is the polynomial update for the solution, the residual and the
                    // directions. With l = 1 it reduces to three updates. ResultVector gains
                    // theta[0] * r0 and r0 loses theta[0] * A r0, which minimizes r0 along A r0.
                    // The direction u0 loses c[0] * A u0.
                    ResultVector.Add(r_vectors[0], c_vector[0]);
                    r_vectors[0].Add(r_vectors[l], -theta_vector[l - 1]);
                    for(int m = 0; m < s; m++) {
                        u_vectors[0][m].Add(u_vectors[l][m], -c_vector[l - 1]);
                    }
                    for(int n = 1; n < l; n++) {
                        ResultVector.Add(r_vectors[n], omega_vector[n - 1]);
                        r_vectors[0].Add(r_vectors[n], -theta_vector[n - 1]);
                        for(int m = 0; m < s; m++) {
                            u_vectors[0][m].Add(u_vectors[n][m], -c_vector[n - 1]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills targetMatrix[n, m] with left_n·right_m. The sizes come from the two array lengths.
        /// </summary>
        private static void ScalarProductMatrix(IVector<double>[] leftVectors, IVector<double>[] rightVectors, IMatrix<double> targetMatrix) {
            for(int n = 0; n < leftVectors.Length; n++) {
                for(int m = 0; m < rightVectors.Length; m++) {
                    targetMatrix[n, m] = leftVectors[n].ScalarProduct(rightVectors[m]);
                }
            }
        }

        /// <summary>
        /// targetVector[i] = leftVector·rightVectors[i] for each vector in rightVectors.
        /// </summary>
        private static void ScalarProductVector(IVector<double> leftVector, IVector<double>[] rightVectors, IVector<double> targetVector) {
            for(int i = 0; i < rightVectors.Length; i++) {
                targetVector[i] = leftVector.ScalarProduct(rightVectors[i]);
            }
        }

        /// <summary>
        /// Solves the given equation with the inner solver.
        /// </summary>
        /// <param name="matrix">The matrix to use.</param>
        /// <param name="rightHandSide">The right hand side to use.</param>
        /// <param name="result">The initial result to use.</param>
        private void Solve(IMatrix<double> matrix, IVector<double> rightHandSide, IVector<double> result) {
            InnerSolver.Matrix = matrix;
            InnerSolver.RightVector = rightHandSide;
            InnerSolver.InitialGuess = result;
            InnerSolver.Execute();
        }
    }
}
