/*
 * Solves a linear system in EFloat arithmetic with a Krylov method that pairs s shadow vectors
 * with a degree-l residual-minimizing polynomial, writing the iterate straight into InitialGuess,
 * which ResultVector returns. DoExecute first builds the residual (RightVector minus Matrix
 * applied to InitialGuess), s orthonormal search directions with their images under Matrix, and s
 * random shadow vectors. Each pass of the main loop runs l levels of direction and residual
 * updates, each closed by small s-by-s systems handed to InnerSolver through Solve. A Gram-Schmidt
 * least-squares step over r[1..l] then combines the levels into the new x, r[0] and d[0]. The two
 * static helpers fill the inner-product matrices and vectors against the shadow vectors.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;
using ZetaModelChecker.TemporalLogics.Arithmetic;

namespace WELSATRO.Analysis.Markovian.HighPrecision
{
    public class GBicgstabIterationOfHighPrecision : AbstractIterativeSolverOfHighPrecision, ILinearEquationSolver<EFloat>
    {
        /// <summary>
        /// Makes the buffer provider that supplies every work vector of one DoExecute run; the
        /// provider is disposed when DoExecute ends.
        /// </summary>
        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        /// <summary>
        /// Rounding context for the EFloat divisions, norms, logarithms and square roots; the
        /// vector Scale and Add calls take double factors, so those factors are rounded to double
        /// whatever this context allows.
        /// </summary>
        [Input]
        public EContext PrecisionContext { get; set; }

        public IMatrix<EFloat> Matrix { get; set; }

        [Optional]
        public IVector<EFloat> RightVector { get; set; }

        public IVector<EFloat> InitialGuess { get; set; }

        /// <summary>
        /// Backing field of ShadowSpaceSize: the number of directions per level and of shadow
        /// vectors, and the order of every system handed to InnerSolver.
        /// </summary>
        private int s = 1;
        [Input]
        public int ShadowSpaceSize 
        {
            get { return s; }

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
        /// Backing field of MinimizerDegree: the number of levels per pass, which sets d and r to l
        /// + 1 levels and the minimizer data to l entries.
        /// </summary>
        private int l = 1;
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
        /// Solves the s-by-s systems; Solve rebinds its Matrix, RightVector and InitialGuess before
        /// each run, so one instance serves every system.
        /// </summary>
        [Dependency]
        [ProvidedInputs("Matrix", "RightVector", "InitialGuess")]
        public ILinearEquationSolver<EFloat> InnerSolver { get; set; }

        /// <summary>
        /// The iterate lives in InitialGuess itself, so the caller's vector is overwritten as the
        /// solve proceeds.
        /// </summary>
        public IVector<EFloat> ResultVector
        {
            get { return InitialGuess; }
        }

        [SuppressMessage("ReSharper", "InconsistentNaming")]
        protected override void DoExecute()
        {
            // tol only feeds the trivial-input test below; without a Tolerance it falls back to
            // double.Epsilon, the smallest positive double.
            EFloat tol = (Tolerance.HasValue ? EFloat.FromDouble((double)Tolerance) : EFloat.FromDouble(double.Epsilon));
            bool trivial = RightVector.L1Norm().CompareTo(tol) < 0;
            // A zero right side with a zero initial guess is already solved; a zero starting
            // residual cannot be normalized below.
            if (trivial && InitialGuess.L1Norm().IsZero)
            {
                return;
            }
            using (IBufferProvider bufferProvider = BufferProviderFactory.Make())
            {
                // d[k][i] is direction i at level k, and level k + 1 is kept as Matrix applied to
                // level k; r[k] holds the residual levels, with r[j + 1] refilled from r[j] at
                // each level.
                IVector<EFloat>[][] d = new IVector<EFloat>[l + 1][];
                IVector<EFloat>[] r = new IVector<EFloat>[l + 1];
                IVector<EFloat>[] p;
                Random randomGenerator;
                IMatrix<EFloat> alphaMatrix, saveMatrix;
                IVector<EFloat> betaVector, gammaVector;
                IMatrix<EFloat> omegaMatrix;
                IVector<EFloat> cVector, tauVector, thetaVector, omegaVector;
                EFloat omega;
                long iterationCount;
                for (int i = 0; i <= l; i++)
                {
                    d[i] = new IVector<EFloat>[s];
                    for (int j = 0; j < s; j++)
                    {
                        d[i][j] = bufferProvider.GetCompatibleVector<EFloat>(InitialGuess);
                    }
                    r[i] = bufferProvider.GetCompatibleVector<EFloat>(InitialGuess);
                }
                // The -1 factor turns the accumulate into a subtraction, so r[0] starts as
                // RightVector minus Matrix applied to InitialGuess.
                Vectors.Set(r[0], RightVector);
                Matrix.AccumulateMultiplyFromLeft(InitialGuess, r[0], -1);
                // The first direction is the residual; each further one is Matrix applied to the
                // previous one, normalized so the repeated products do not grow or shrink without
                // bound.
                Vectors.Set(d[0][0], r[0]);
                for (int i = 1; i < s; i++)
                {
                    Matrix.MultiplyFromLeft(d[0][i - 1], d[0][i]);
                    d[0][i].Scale(EFloat.One.Divide(Vectors.L2Norm(d[0][i], PrecisionContext), PrecisionContext).ToDouble());
                }
                // Modified Gram-Schmidt: each direction is normalized and then removed from every
                // later one, leaving s orthonormal starting directions.
                for (int i = 0; i < s; i++)
                {
                    d[0][i].Scale(EFloat.One.Divide(Vectors.L2Norm(d[0][i], PrecisionContext), PrecisionContext).ToDouble());
                    for (int j = i + 1; j < s; j++)
                    {
                        d[0][j].Add(d[0][i], d[0][j].ScalarProduct(d[0][i]).Negate().ToDouble());
                    }
                }
                // Level 1 gets Matrix applied to each direction, as the level relation requires.
                for (int i = 0; i < s; i++)
                {
                    Matrix.MultiplyFromLeft(d[0][i], d[1][i]);
                }
                p = new IVector<EFloat>[s];
                // Unseeded, so the shadow vectors, and with them the exact sequence of iterates,
                // differ between runs.
                randomGenerator = new Random();
                for (int i = 0; i < s; i++)
                {
                    p[i] = bufferProvider.GetCompatibleVector<EFloat>(InitialGuess);
                    EFloat v = EFloat.Zero;
                    for (int j = 0; j < p[i].Length; j++)
                    {
                        // Box-Muller transform: sqrt(-2 ln U1) times sin(2 pi U2), with U1 and U2
                        // uniform, gives a standard normal sample; the sine itself is taken in
                        // double.
                        EFloat normalizedEntry = EFloat.FromDouble(-2).Multiply(EFloat.FromDouble(randomGenerator.NextDouble()).Log(PrecisionContext), PrecisionContext).Sqrt(PrecisionContext).Multiply((EFloat) Math.Sin(EFloat.FromDouble(2).Multiply(Constants.Pi, PrecisionContext).Multiply(EFloat.FromDouble(randomGenerator.NextDouble())).ToDouble()), PrecisionContext);
                        p[i][j] = normalizedEntry;
                        v = v.Add(normalizedEntry, PrecisionContext);
                    }
                    // Adds -v/n to every entry so each shadow vector sums to zero; for example
                    // entries 1, 2, 0 give v = 3 and become 0, 1, -1.
                    p[i].Add(Vectors.Constant<EFloat>(InitialGuess.Length, v.Negate(PrecisionContext).Divide(EFloat.FromInt64(InitialGuess.Length), PrecisionContext)), 1.0);
                }
                // Orthonormalizes the shadow vectors; linear combinations of zero-sum vectors
                // still sum to zero, so this keeps that property.
                for (int i = 0; i < s; i++)
                {
                    p[i].Scale(EFloat.One.Divide(Vectors.L2Norm(p[i], PrecisionContext), PrecisionContext).ToDouble());
                    for (int j = i + 1; j < s; j++)
                    {
                        p[j].Add(p[i], p[j].ScalarProduct(p[i]).Negate(PrecisionContext).ToDouble());
                    }
                }
                // alphaMatrix and betaVector hold inner products with the shadow vectors p;
                // omegaMatrix, cVector, tauVector, thetaVector and omegaVector hold the l-dimensional
                // minimizer data; omegaVector has l - 1 entries, so it is empty when l is 1.
                alphaMatrix = Matrices.NewGeneralMatrix<EFloat>(s, s, EFloat.Zero); 
                saveMatrix = Matrices.NewGeneralMatrix<EFloat>(s, s, EFloat.Zero); 
                betaVector = Vectors.NewArray<EFloat>(s, EFloat.Zero);
                gammaVector = Vectors.NewArray<EFloat>(s, EFloat.Zero);
                omegaMatrix = Matrices.NewGeneralMatrix<EFloat>(l, l, EFloat.Zero);
                cVector = Vectors.NewArray<EFloat>(l, EFloat.Zero);
                tauVector = Vectors.NewArray<EFloat>(l, EFloat.Zero);
                thetaVector = Vectors.NewArray<EFloat>(l, EFloat.Zero);
                omegaVector = Vectors.NewArray<EFloat>(l - 1, EFloat.Zero); 
                // Row i of alphaMatrix holds d[1][i] against every shadow vector and betaVector
                // holds r[0] against them, so gamma is the combination of d[1] that matches r[0]'s
                // projections.
                ScalarProductMatrix(d[1], p, alphaMatrix);
                ScalarProductVector(r[0], p, betaVector);
                Solve(alphaMatrix, betaVector, gammaVector);
                // Removing that combination of d[1] from r[0] while adding the same combination of
                // d[0] to x keeps r[0] the residual of x, because d[1] is Matrix applied to d[0].
                for (int i = 0; i < s; i++)
                {
                    r[0].Add(d[1][i], gammaVector[i].Negate(PrecisionContext).ToDouble());
                    ResultVector.Add(d[0][i], gammaVector[i].ToDouble());
                }
                // r[1] feeds level 1 of the first pass, which skips level 0 because the step above
                // already did it.
                Matrix.MultiplyFromLeft(r[0], r[1]);
                // With omega = -1, the first Scale inside the loop multiplies by 1 and leaves
                // alphaMatrix unchanged.
                omega = EFloat.FromDouble(-1);
                iterationCount = 0;
                while (!CheckCompletionAndReport(r[0].L1Norm(), iterationCount))
                {
                    // On later passes omega is the last minimizer coefficient from the previous
                    // pass, applied to the products kept from it.
                    alphaMatrix.Scale(omega.Negate(PrecisionContext).ToDouble());
                    for (int j = 0; j < l; j++)
                    {
                        // Level 0 of the first pass is skipped because the setup before the loop
                        // already performed it.
                        if ((iterationCount != 0) || (j != 0))
                        {
                            // betaVector stays fixed for all i of this level and is reused by the
                            // closing Solve.
                            ScalarProductVector(r[j], p, betaVector);
                            for (int i = 0; i < s; i++)
                            {
                                if (i == 0)
                                {
                                    Solve(alphaMatrix, betaVector, gammaVector);
                                    // The new direction is r[k] minus the gamma combination of the
                                    // current directions, built at every level up to j so the
                                    // Matrix relation between levels still holds.
                                    for (int k = 0; k <= j; k++)
                                    {
                                        d[k][0].Scale(gammaVector[0L].Negate(PrecisionContext).ToDouble());
                                        d[k][0].Add(r[k], 1);
                                        for (int m = 1; m < s; m++)
                                        {
                                            d[k][0].Add(d[k][m], gammaVector[m].Negate(PrecisionContext).ToDouble());
                                        }
                                    }
                                }
                                else 
                                {
                                    // Column i of the system is replaced by the current residual
                                    // projections, written through row i - 1 of a copy of alphaMatrix;
                                    // alphaMatrix itself must stay intact for later i.
                                    Matrices.Set(saveMatrix, alphaMatrix);
                                    Vectors.Set(saveMatrix.GetRow(i - 1), betaVector);
                                    Solve(saveMatrix, alphaMatrix.GetRow(i - 1), gammaVector);
                                    // d[k][i] becomes d[k + 1][i - 1] minus the gamma combination
                                    // of r[k], the already refreshed directions m < i - 1 taken
                                    // one level up, and the directions m > i not yet refreshed at
                                    // level k.
                                    for (int k = 0; k <= j; k++)
                                    {
                                        d[k][i].Scale(gammaVector[i].Negate(PrecisionContext).ToDouble());
                                        d[k][i].Add(d[k + 1][i - 1], 1);
                                        d[k][i].Add(r[k], gammaVector[i - 1].Negate(PrecisionContext).ToDouble());
                                        for (int m = 0; m < i - 1; m++)
                                        {
                                            d[k][i].Add(d[k + 1][m], gammaVector[m].Negate(PrecisionContext).ToDouble());
                                        }
                                        for (int m = i + 1; m < s; m++)
                                        {
                                            d[k][i].Add(d[k][m], gammaVector[m].Negate(PrecisionContext).ToDouble());
                                        }
                                    }
                                }
                                // Refreshes level j + 1 and row i of alphaMatrix from the new
                                // direction, so later i and the final Solve see updated products.
                                Matrix.MultiplyFromLeft(d[j][i], d[j + 1][i]);
                                ScalarProductVector(d[j + 1][i], p, alphaMatrix.GetRow(i));
                            }
                            // This solve uses the refreshed alphaMatrix with the level's
                            // betaVector; its gamma removes the matching level k + 1 directions
                            // from each r[k] and adds the level 0 directions to x.
                            Solve(alphaMatrix, betaVector, gammaVector);
                            for (int k = 0; k <= j; k++)
                            {
                                for (int i = 0; i < s; i++)
                                {
                                    r[k].Add(d[k + 1][i], gammaVector[i].Negate(PrecisionContext).ToDouble());
                                }
                            }
                            for (int i = 0; i < s; i++)
                            {
                                ResultVector.Add(d[0][i], gammaVector[i].ToDouble());
                            }
                            // The next level and the minimization need r[j + 1] as Matrix applied
                            // to the updated r[j].
                            Matrix.MultiplyFromLeft(r[j], r[j + 1]);
                        }
                    }
                    // Modified Gram-Schmidt on r[1..l]; tauVector keeps the squared norms used as
                    // divisors, so a zero residual level would divide by zero.
                    for (int j = 1; j <= l; j++)
                    {
                        for (int i = 1; i < j; i++)
                        {
                            // omegaMatrix[i - 1, j - 1] is the coefficient of the orthogonalized
                            // r[i] in r[j], so omegaMatrix fills only above its diagonal.
                            omegaMatrix[i - 1, j - 1] = r[i].ScalarProduct(r[j]).Divide(tauVector[i - 1], PrecisionContext);
                            r[j].Add(r[i], omegaMatrix[i - 1, j - 1].Negate(PrecisionContext).ToDouble());
                        }
                        tauVector[j - 1] = r[j].ScalarProduct(r[j]);
                        thetaVector[j - 1] = r[j].ScalarProduct(r[0]).Divide(tauVector[j - 1], PrecisionContext);
                    }
                    // Back-substitution through the upper-triangular omegaMatrix gives the minimizer
                    // coefficients cVector, starting from the last one; omega is taken from the
                    // last coefficient.
                    cVector[l - 1] = thetaVector[l - 1];
                    omega = cVector[l - 1];
                    for (int j = l - 2; j >= 0; j--)
                    {
                        cVector[j] = thetaVector[j];
                        for (int i = j + 1; i < l; i++)
                        {
                            cVector[j] = cVector[j].Subtract(omegaMatrix[j, i].Multiply(cVector[i], PrecisionContext), PrecisionContext);
                        }
                    }
                    // omegaVector converts the coefficients back to the orthogonalized basis, which is
                    // needed for the x update.
                    for (int j = 0; j < l - 1; j++)
                    {
                        omegaVector[j] = cVector[j + 1];
                        for (int i = j + 1; i < l - 1; i++)
                        {
                            omegaVector[j] = omegaVector[j].Add(omegaMatrix[j, i].Multiply(cVector[i + 1], PrecisionContext), PrecisionContext);
                        }
                    }
                    // x takes c0 times r[0] before r[0] changes below, so it uses the residual
                    // from before this update.
                    ResultVector.Add(r[0], cVector[0L].ToDouble());
                    // theta holds the projection coefficients of r[0] onto the orthogonalized
                    // r[1..l]; subtracting all of them leaves r[0] orthogonal to those vectors.
                    r[0].Add(r[l], thetaVector[l - 1].Negate(PrecisionContext).ToDouble());
                    for (int j = 0; j < s; j++)
                    {
                        // d[0] is reduced by the c-weighted higher levels, so the directions
                        // follow the same polynomial step as x and r[0].
                        d[0][j].Add(d[l][j], cVector[l - 1].Negate(PrecisionContext).ToDouble());
                    }
                    for (int j = 1; j < l; j++)
                    {
                        // For the middle levels x uses omegaVector weights on the orthogonalized
                        // r[j], r[0] uses theta, and d[0] uses c on the original levels.
                        ResultVector.Add(r[j], omegaVector[j - 1].ToDouble());
                        r[0].Add(r[j], thetaVector[j - 1].Negate(PrecisionContext).ToDouble());
                        for (int i = 0; i < s; i++)
                        {
                            d[0][i].Add(d[j][i], cVector[j - 1].Negate(PrecisionContext).ToDouble());
                        }
                    }
                    // Adds s + 1 per level, s direction products and one residual product, so s =
                    // 2 and l = 2 add 6 per pass.
                    iterationCount += ((s + 1) * l);
                }
            }
        }

        /// <summary>
        /// targetMatrix[i, j] receives leftVectors[i] times rightVectors[j], so row i belongs to
        /// the i-th left vector and the target must be at least that size.
        /// </summary>
        private static void ScalarProductMatrix(IVector<EFloat>[] leftVectors, IVector<EFloat>[] rightVectors, IMatrix<EFloat> targetMatrix)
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
        /// Entry i of targetVector receives leftVector against rightVectors[i]; only the first
        /// rightVectors.Length entries are written.
        /// </summary>
        private static void ScalarProductVector(IVector<EFloat> leftVector, IVector<EFloat>[] rightVectors, IVector<EFloat> targetVector)
        {
            for (int i = 0; i < rightVectors.Length; i++)
            {
                targetVector[i] = leftVector.ScalarProduct(rightVectors[i]);
            }
        }

        /// <summary>
        /// The result vector is passed as InitialGuess and read afterwards as the answer, so the
        /// previous gamma seeds each solve and the solution returns in the same vector.
        /// </summary>
        private void Solve(IMatrix<EFloat> matrix, IVector<EFloat> rightHandSide, IVector<EFloat> result)
        {
            InnerSolver.Matrix = matrix;
            InnerSolver.RightVector = rightHandSide;
            InnerSolver.InitialGuess = result;
            InnerSolver.Execute();
        }
    }
}
