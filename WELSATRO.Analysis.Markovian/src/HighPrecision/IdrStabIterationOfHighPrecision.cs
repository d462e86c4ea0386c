namespace WELSATRO.Analysis.Markovian.HighPrecision
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using Common.Algorithm;
	using Common.Algorithm.Metadata;
	using Common.Factory;
	using Common.Math;
	using Common.Math.Matrix;
	using Common.Math.Vector;
	using ZetaModelChecker.TemporalLogics.Arithmetic;

	using EContext = PeterO.Numbers.EContext;
	using EFloat = PeterO.Numbers.EFloat;

	/// <summary>
	/// Provides a numerical solver for linear equation systems with higher precision using the Induced Dimension Reduction (IDR) iterative method.
	/// </summary>
	public class IdrStabIterationOfHighPrecision : AbstractIterativeSolverOfHighPrecision, ILinearEquationSolver<EFloat>
	{
		/// <summary>
		/// Allows to override object references used in solving the system with custom representations.
		/// </summary>
		[Dependency]
		public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

		/// <summary>
		/// The <code>EContext</code> object used for operation's precision.
		/// </summary>
		[Input]
		public EContext PrecisionContext { get; set; }

		/// <summary>
		/// LHS of the system to be solved.
		/// </summary>
		public IMatrix<EFloat> Matrix { get; set; }

		/// <summary>
		/// RHS of the system to be solved.
		/// </summary>
		[Optional]
		public IVector<EFloat> RightVector { get; set; }

		/// <summary>
		/// Initial guess/estimate of the result vector. Algorithm implementations will gradually change its value leading to the result upon completion.
		/// </summary>
		public IVector<EFloat> InitialGuess { get; set; }
		/// <summary>
		/// Cleared at the start of every run, so it only holds the norms of the latest solve: the
		/// initial residual first, then one entry per outer iteration.
		/// </summary>
		readonly List<EFloat> residualNorms = new List<EFloat>();
		/// <summary>
		/// Outputs the consecutive residual values in during the execution.
		/// </summary>
		public IReadOnlyList<EFloat> ResidualNorms { get { return residualNorms; } }

		/// <summary>
		/// Backing field for ShadowSpaceSize; the setter keeps it at 1 or more, so the per-run
		/// arrays of length s are never empty.
		/// </summary>
		int s = 1;
		/// <summary>
		/// a.k.a. s
		/// Defines what size of the shadow space should be used while solving the system, greater values may lead to faster solution at cost of greater memory usage.
		/// At least valuse of 1 is required, but most common choices are 1, 2, 4 or 8.
		/// </summary>
		[Input]
		public int ShadowSpaceSize
		{ 
			get { return s;  }
			set
			{
				if (value < 1)
				{
					throw new ArgumentOutOfRangeException("value", "Shadow space size must be at least 1");
				}
				s = value;
			}
		}

		/// <summary>
		/// Backing field for MinimizerDegree; kept at 1 or more, which keeps theta and the l-by-l
		/// minimizer system non-empty.
		/// </summary>
		int l = 1;
		/// <summary>
		/// a.k.a. l
		/// Defines the degree of the characteristic polynomial. Greater values give faster convergence at cost of extra time per iteration. At least value of 1 is required.
		/// </summary>
		[Input]
		public int MinimizerDegree
		{
			get { return l; }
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
		/// Initialization state for the pseudo-random number generator used to generate the shadow space. If left unset, a random seed will be used.
		/// </summary>
		[Input]
		public int? RandomSeed { get; set; }

		/// <summary>
		/// Algorithm used internally to calculate the solution for the system reduced to the smaller shadow space (of size of at most <code>ShadowSpaceSize</code>).
		/// </summary>
		[Dependency]
		[ProvidedInputs(new[] { "Matrix", "RightVector", "InitialGuess" })]
		public ILinearEquationSolver<EFloat> InnerSolver { get; set; }

		/// <summary>
		/// Exposes the progressively updated result vector. Upon completion it stores the final solution vector.
		/// </summary>
		public IVector<EFloat> ResultVector { get { return InitialGuess; } }

		#pragma warning disable 1591
		[SuppressMessage("ReSharper", "InconsistentNaming")]
		protected override void DoExecute()
		{
			residualNorms.Clear();
			using (var bufferProvider = BufferProviderFactory.Make())
			{
				// *** PREP ***
				var r = new IVector<EFloat>[l + 2][];
				// r and g each hold l + 2 levels of s vectors, because phase 1 writes level d + 1
				// when d reaches l.
				var g = new IVector<EFloat>[l + 2][];
				for (int i = 0; i <= l + 1; i++)
				{
					r[i] = new IVector<EFloat>[s];
					g[i] = new IVector<EFloat>[s];
					for (int k = 0; k < s; k++)
					{
						r[i][k] = bufferProvider.GetCompatibleVector(InitialGuess);
						g[i][k] = bufferProvider.GetCompatibleVector(InitialGuess);
					}
				}

				var residual = new IVector<EFloat>[l + 1];
				for (int i = 0; i <= l; i++)
				{
					residual[i] = bufferProvider.GetCompatibleVector(InitialGuess);
				}
				var theta = new IVector<EFloat>[l];
				for (int i = 0; i < l; i++)
				{
					// theta aliases residual[1..l] and copies nothing, so phase 2 always sees the
					// residual products computed in phase 1.
					theta[i] = residual[i + 1];
				}

				var u = new IVector<EFloat>[s];
				var t = new IVector<EFloat>[s];
				for (int i = 0; i < s; i++)
				{
					u[i] = bufferProvider.GetCompatibleVector(InitialGuess);
					t[i] = bufferProvider.GetCompatibleVector(InitialGuess);
				}

				// *** BUILD THE SHADOW SPACE ***
				var shadowSpaceVectors = new IVector<EFloat>[s];
				// A fixed RandomSeed gives the same shadow space, and so the same sequence of
				// iterates, on every run.
				var prng = RandomSeed != null ? new Random(RandomSeed.Value) : new Random();
				for (int i = 0; i < s; i++)
				{
					shadowSpaceVectors[i] = bufferProvider.GetCompatibleVector(InitialGuess);
					EFloat coordinatesSum = EFloat.Zero;
					for (int k = 0; k < shadowSpaceVectors[i].Length; k++)
					{
						// Box-Muller style draw: sqrt(-2 ln a) * sin(2 pi b) from two uniform
						// values gives one normally distributed coordinate.
						var randValue =
							EFloat.FromDouble(-2).Multiply(EFloat.FromDouble(prng.NextDouble()).Log(PrecisionContext), PrecisionContext).Sqrt(PrecisionContext).Multiply((EFloat) Math.Sin(EFloat.FromDouble(2).Multiply(Constants.Pi, PrecisionContext).Multiply(EFloat.FromDouble(prng.NextDouble())).ToDouble()), PrecisionContext);
						shadowSpaceVectors[i][k] = randValue;
						coordinatesSum = coordinatesSum.Add(randValue, PrecisionContext);
					}
					// Subtracting the mean makes the coordinates of each shadow vector sum to
					// zero, e.g. the values 3 and 1 become 1 and -1.
					shadowSpaceVectors[i].Add(Vectors.Constant(InitialGuess.Length, coordinatesSum.Negate(PrecisionContext).Divide(EFloat.FromInt64(InitialGuess.Length), PrecisionContext)));
					for (int k = 0; k < i; k++)
					{
						// making orthogonal to others
						shadowSpaceVectors[i].Add(shadowSpaceVectors[k], shadowSpaceVectors[i].ScalarProduct(shadowSpaceVectors[k]).Negate(PrecisionContext).ToDouble());
					}
					// Normalizing
					shadowSpaceVectors[i].Scale(EFloat.One.Divide(Vectors.L2Norm(shadowSpaceVectors[i], PrecisionContext), PrecisionContext).ToDouble());
				}

				// *** PREPARE INITIAL BASIS ***
				Vectors.Set(residual[0], RightVector);
				// residual[0] = b - A x. The multiplier passes through a double here and in the
				// other Add and Scale calls, so those coefficients carry only double precision.
				Matrix.AccumulateMultiplyFromLeft(InitialGuess, residual[0], -1);
				residualNorms.Add(Vectors.L2Norm(residual[0], PrecisionContext));
				// Builds s orthonormal directions r[0][*] together with their images r[1][*] = A
				// r[0][*]. u is kept so that A u = -r, and each orthogonalisation and scaling step
				// is applied to all three to keep that relation.
				for (int basisIt = 0; basisIt < s; basisIt++)
				{
					if (basisIt == 0)
					{
						// u[0] is set to -x, so A u[0] = r[0][0] - b.
						ResultVector.Scale(-1, u[0]);
						Vectors.Set(r[0][0], residual[0]);
					}
					else
					{
						Vectors.Set(u[basisIt], r[0][basisIt - 1]);
						Vectors.Set(r[0][basisIt], r[1][basisIt - 1]);
					}
					Matrix.MultiplyFromLeft(r[0][basisIt], r[1][basisIt]);
					for (int i = 0; i < basisIt; i++)
					{
						var scalar = r[0][i].ScalarProduct(r[0][basisIt]);
						u[basisIt].Add(u[i], scalar.Negate(PrecisionContext).ToDouble());
						r[0][basisIt].Add(r[0][i], scalar.Negate(PrecisionContext).ToDouble());
						r[1][basisIt].Add(r[1][i], scalar.Negate(PrecisionContext).ToDouble());
					}
					var basisVectorNorm = Vectors.L2Norm(r[0][basisIt], PrecisionContext);
					u[basisIt].Scale(EFloat.One.Divide(basisVectorNorm, PrecisionContext).ToDouble());
					r[0][basisIt].Scale(EFloat.One.Divide(basisVectorNorm, PrecisionContext).ToDouble());
					r[1][basisIt].Scale(EFloat.One.Divide(basisVectorNorm, PrecisionContext).ToDouble());
				}

				// *** MAIN LOOP ***
				var matrixF = Matrices.NewGeneralMatrix(s, s, EFloat.Zero);
				var vectorBeta = Vectors.NewArray(s, EFloat.Zero);
				var vectorGamma = Vectors.NewArray(s, EFloat.Zero);
				var vectorC = Vectors.NewArray(s, EFloat.Zero);
				var minimizerPolynomialMatrix = Matrices.NewGeneralMatrix(l, l, EFloat.Zero);
				var minimizerPolynomialRhsVector = Vectors.NewArray(l, EFloat.Zero);
				var minimizerPolynomialCoefsVector = Vectors.NewArray(l, EFloat.Zero);
				long it = 0;
				// The stop test uses the L1 norm of the residual, while ResidualNorms records L2
				// norms.
				while (!CheckCompletionAndReport(residual[0].L1Norm(), it))
				{
					// PHASE 1
					for (int d = 1; d <= l; d++)
					{
						ScalarProductMatrix(r[d], shadowSpaceVectors, matrixF);
						ScalarProductVector(residual[d - 1], shadowSpaceVectors, vectorBeta);
						// matrixF holds the products of r[d] with the shadow vectors. gamma
						// removes those components from residual[d - 1], and x and the lower
						// residuals are updated by the same step.
						Solve(matrixF, vectorBeta, vectorGamma);
						for (int i = 0; i < s; i++)
						{
							ResultVector.Add(r[0][i], vectorGamma[i].ToDouble());
							for (int k = 0; k < d; k++)
							{
								residual[k].Add(r[k + 1][i], vectorGamma[i].Negate(PrecisionContext).ToDouble());
							}
						}
						// residual[d] must be computed only after residual[d - 1] has been
						// corrected, because theta reads it in phase 2.
						Matrix.MultiplyFromLeft(residual[d - 1], residual[d]);

						// (9) Computation of u_{j,0}^{n+1}
						for (int i = 0; i < s; i++)
						{
							if (i == 0)
							{
								// For i == 0 the new direction starts from -x and the current
								// residual levels, which mirrors how the initial basis was built.
								ResultVector.Scale(-1,
									t[0]);
								for (int k = 0; k <= d; k++)
								{
									Vectors.Set(g[k][0] /* -> g_{j,k}^n*/, residual[k]);
								}
							}
							else
							{
								Vectors.Set(t[i], g[0][i - 1]);

								for (int k = 0; k <= d; k++)
								{
									Vectors.Set(g[k][i] /* -> g_{j,k}^n*/, g[k + 1][i - 1]);
								}
							}

							// (10) Orthonormalization of u_{j,0}^{n+1} against q_0,....., q_{s-1}
							ScalarProductVector(g[d][i], shadowSpaceVectors, vectorBeta);
							// The matrixF from the top of this d-step is reused, so the projection
							// is onto the same shadow-space system that gamma was solved against.
							Solve(matrixF, vectorBeta, vectorC);
							for (int k = 0; k < s; k++)
							{
								t[i].Add(u[k], vectorC[k].Negate(PrecisionContext).ToDouble());
							}

							for (int k = 0; k <= d; k++)
							{
								for (int j = 0; j < s; j++)
								{
									g[k][i].Add(r[k][j], vectorC[j].Negate(PrecisionContext).ToDouble());
								}
							}
							Matrix.MultiplyFromLeft(g[d][i] /* -> g_{j,0}^{n+1} */, g[d + 1][i]);

							for (int k = 0; k < i; k++)
							{
								var scalar = g[d][i].ScalarProduct(g[d][k]);
								t[i].Add(t[k], scalar.Negate(PrecisionContext).ToDouble());
								for (int j = 0; j <= d + 1; j++)
								{
									g[j][i].Add(g[j][k], scalar.Negate(PrecisionContext).ToDouble());
								}
							}
							var normValue = Vectors.L2Norm(g[d][i], PrecisionContext);
							// A near-zero norm means the new space has collapsed. t[i] is then
							// treated as a homogeneous solution and scaled so that its entries sum
							// to 1, which divides by its sum, and that result replaces x. The
							// method then returns without recording any further norm.
							if (normValue.CompareTo(Tol) < 0)
							{
								var tausum = t[i].Sum();

								t[i].Scale(EFloat.One.Divide(tausum, PrecisionContext).ToDouble(), ResultVector);
								ProgressReporter.ReportMessage(ReportMessageLevel.Warning, "V[{0}]-space has collapsed at the [{1}]th basis vector with L2-norm = {2}", d, i, normValue);
								ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Early exit at iteration {0} from homogenous solution with sum = {1}", it, tausum);
								return;
							}
							t[i].Scale(EFloat.One.Divide(normValue, PrecisionContext).ToDouble());
							for (int j = 0; j <= d + 1; j++)
							{
								g[j][i].Scale(EFloat.One.Divide(normValue, PrecisionContext).ToDouble());
							}
						}

						// Swapping buffers makes the newly built vectors the current basis for the
						// next d, without copying; the old buffers are overwritten there.
						var tmp = g;
						g = r;
						r = tmp;

						var tmpt = t;
						t = u;
						u = tmpt;
					}

					// PHASE 2
					// Computing the relation between residual[0] and theta (defining polynomial to minimize residual)
					ScalarProductMatrix(theta, theta, minimizerPolynomialMatrix);
					ScalarProductVector(residual[0], theta, minimizerPolynomialRhsVector);
					// Least squares over theta: choose coefficients that minimise the norm of
					// residual[0] minus the combination of theta.
					Solve(minimizerPolynomialMatrix, minimizerPolynomialRhsVector, minimizerPolynomialCoefsVector);
					for (int i = 0; i < l; i++)
					{
						for (int k = 0; k < s; k++)
						{
							u[k].Add(r[i][k], minimizerPolynomialCoefsVector[i].Negate(PrecisionContext).ToDouble());
						}
					}

					// Update solution, residuals, functions and U-vectors
					for (int k = 0; k < l; k++)
					{
						ResultVector.Add(residual[k], minimizerPolynomialCoefsVector[k].ToDouble());
						residual[0].Add(residual[k + 1], minimizerPolynomialCoefsVector[k].Negate(PrecisionContext).ToDouble());

						for (int i = 0; i < s; i++)
						{
							r[0][i].Add(r[k + 1][i], minimizerPolynomialCoefsVector[k].Negate(PrecisionContext).ToDouble());
						}
					}
					// This has to run after the loop above, because r[k + 2] reaches level l + 1,
					// which only that loop leaves untouched.
					for (int k = 0; k < l; k++)
					{
						for (int i = 0; i < s; i++)
						{
							r[1][i].Add(r[k + 2][i], minimizerPolynomialCoefsVector[k].Negate(PrecisionContext).ToDouble());
						}
					}

					residualNorms.Add(Vectors.L2Norm(residual[0], PrecisionContext));
					it++;
				}
			}
		}
		#pragma warning restore 1591

		private static void ScalarProductMatrix(IVector<EFloat>[] leftVectors, IVector<EFloat>[] rightVectors, IMatrix<EFloat> targetMatrix)
		{
			for (int i = 0; i < leftVectors.Length; i++)
			{
				for (int k = 0; k < rightVectors.Length; k++)
				{
					targetMatrix[i, k] = leftVectors[i].ScalarProduct(rightVectors[k]);
				}
			}
		}

		private static void ScalarProductVector(IVector<EFloat> leftVector, IVector<EFloat>[] rightVectors, IVector<EFloat> targetVector)
		{
			for(int i = 0; i < rightVectors.Length; i++)
			{
				targetVector[i] = leftVector.ScalarProduct(rightVectors[i]);
			}
		}

		/// <summary>
		/// Solve writes its result into the given vector, which serves as the inner solver's
		/// initial guess. Whatever that vector holds on entry is where the inner iteration starts.
		/// </summary>
		void Solve(IMatrix<EFloat> matrix, IVector<EFloat> rightHandSide, IVector<EFloat> result)
		{
			InnerSolver.Matrix = matrix;
			InnerSolver.RightVector = rightHandSide;
			InnerSolver.InitialGuess = result;
			InnerSolver.Execute();
		}
	}
}
