namespace WELSATRO.Analysis.Markovian.Steadystate
{
    using System;

    using WELSATRO.Analysis.Common.Algorithm;
    using WELSATRO.Analysis.Common.Algorithm.Metadata;
    using WELSATRO.Analysis.Common.Factory;
    using WELSATRO.Analysis.Common.Math;
    using WELSATRO.Analysis.Common.Math.Matrix;
    using WELSATRO.Analysis.Common.Math.Vector;
    using WELSATRO.Analysis.Markovian.Decomposition;


    /// <summary>
    /// Implementation of a linear equation solver that utilizes LU decomposition of the coefficient matrix. This
    /// solver only works correctly if the coefficient matrix is square and full-rank. For a over-specified system of
    /// linear equations the result is not defined and for a under-specified system any result will be returned (not
    /// checked).
    /// </summary>
    /// <remarks>
    /// <para>
    /// This implementation is based on [1], where regular Gauss elimination has been replaced with
    /// an LU decomposition.
    /// </para>
    /// <para>
    /// <b>References:</b>
    /// <list type="number">
    /// <item>
    /// <description>
    /// R. Núñez-Queija, J. L. van den Berg and M. R. H. Mandjes, Performance Evaluation
    /// Strategies for Integrated Voice/Data Domains, CWI Quarterly, 12(1), 1999, 1-26
    /// </description>
    /// </item>
    /// </list>
    /// </para>
    /// </remarks>
    public class LuLinearEquationSolver : AbstractAlgorithm, ILinearEquationSolver<double>
    {
        /// <summary>
        /// Epsilon used for comparison to 0 instead of IEEE Epsilon.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The built-in <see cref="Double.Epsilon" /> is too low for a reliable solution to
        /// be calculated.
        /// </para>
        /// </remarks>
        private const double Epsilon = 1e-12;

        /// <inheritdoc />
        public IMatrix<double> Matrix { get; set; }

        /// <inheritdoc />
        public IVector<double> RightVector { get; set; }

        /// <inheritdoc />
        public IVector<double> InitialGuess { get; set; }

        /// <inheritdoc />
        public IVector<double> ResultVector
        {
            get
            {
                return InitialGuess;
            }
        }

        /// <summary>
        /// Gets or sets the factory that provides buffers for intermediate vectors.
        /// </summary>
        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        /// <summary>
        /// Gets or sets the algorithm used to decompose the matrix that is solved.
        /// </summary>
        [Dependency]
        [ProvidedInputs("DecompositionMethod", "Matrix")]
        public ILuDecompositionAlgorithm<double> LuDecompositionAlgorithm { get; set; }

        /// <inheritdoc />
        protected override void DoExecute()
        {
            IMatrix<double> decompositionMatrix = Matrices.ToExplicit(Matrix);
            // Crout is set here and overrides any method configured on the decomposition
            // algorithm.
            LuDecompositionAlgorithm.DecompositionMethod = DecompositionMethod.Crout;
            LuDecompositionAlgorithm.Matrix = decompositionMatrix;
            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Beginning Crout LU decomposition...");
            LuDecompositionAlgorithm.Execute();
            IMatrix<double> uMatrix = LuDecompositionAlgorithm.UMatrix;
            IMatrix<double> lMatrix = LuDecompositionAlgorithm.LMatrix;
            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Finished Crout LU decomposition...");

            using (IBufferProvider bufferProvider = BufferProviderFactory.Make())
            {
                IVector<double> r = bufferProvider.GetCompatibleVector(RightVector);

                // Both substitutions read the factors transposed (uMatrix[j, i], lMatrix[j, i]).
                // With Matrix = L * U this solves transpose(Matrix) * x = RightVector: first
                // transpose(U) * r = RightVector, then transpose(L) * x = r. A right side with L1
                // norm at or below Epsilon counts as zero, and the forward loop is skipped,
                // leaving r as the buffer provider returned it.
                if (RightVector.L1Norm() > Epsilon)
                {
                    // Forward substitutions
                    CancellationToken.ThrowIfCancellationRequested();
                    ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Performing forward substitution for matrix U...");
                    for (long i = 0; i < r.Length; i++)
                    {
                        // Assumes that UMatrix.Columns == UMatrix.Rows == r.Length
                        // Only interested in run(i, i+1, UMatrix.Columns)
                        double sum = 0;
                        for (int j = 0; j < i; j++)
                        {
                            sum += r[j] * uMatrix[j, i];
                        }

                        r[i] = (RightVector[i] - sum) / uMatrix[i, i];
                    }
                }
                else
                {
                    ProgressReporter.ReportMessage(
                        ReportMessageLevel.Debug,
                        "Skipping forward substitution for matrix U because of zero right side vector...");
                }

                // Backward substitutions
                CancellationToken.ThrowIfCancellationRequested();
                ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Performing back substitution for matrix L...");
                long n = r.Length - 1;

                // Only the last pivot may be zero. A zero pivot with nonzero r[n] has no solution.
                // With r[n] also zero the last unknown is free and is set to 1, so the others
                // follow as multiples of it; the result is not normalized here.
                double aii = Math.Abs(lMatrix[n, n]);
                double ai = Math.Abs(r[n]);
                if (aii < Epsilon && ai > Epsilon)
                {
                    throw new AlgorithmException("Inconsistent linear equation system");
                }
                else if (aii < Epsilon && ai < Epsilon)
                {
                    ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Setting the free parameter of the solution to 1");
                    InitialGuess[n] = 1;
                }
                else
                {
                    InitialGuess[n] = r[n] / lMatrix[n, n];
                }

                for (long i = n - 1; i >= 0; i--)
                {
                    // A zero pivot above the last row would leave more than one free parameter,
                    // which this solver rejects.
                    if (Math.Abs(lMatrix[i, i]) < Epsilon)
                    {
                        throw new AlgorithmException("More than one free parameter in the linear equation system");
                    }

                    double sum = 0;
                    // Uses only the unknowns already computed above index i.
                    for (long j = n; j > i; j--)
                    {
                        sum += InitialGuess[j] * lMatrix[j, i];
                    }

                    InitialGuess[i] = (r[i] - sum) / lMatrix[i, i];
                }
            }

            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Substitutions finished.");
        }
    }
}
