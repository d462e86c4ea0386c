namespace WELSATRO.Analysis.Markovian.Steadystate
{
    using WELSATRO.Analysis.Common.Algorithm;
    using WELSATRO.Analysis.Common.Algorithm.Metadata;
    using WELSATRO.Analysis.Common.Factory;
    using WELSATRO.Analysis.Common.Math;
    using WELSATRO.Analysis.Common.Math.Matrix;
    using WELSATRO.Analysis.Common.Math.Vector;

    /// <summary>
    /// Implementation of the power iteration for the Eigen value problem. This implements the Eigenvector-hypothesis.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This implementation is based on [1].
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
    public class PowerIteration : AbstractIterativeSolver, ILinearEquationSolver<double>
    {
        #region Public Properties

        /// <inheritdoc />
        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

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
        #endregion

        /// <inheritdoc />
        protected override void DoExecute()
        {
            base.DoExecute();

            // The step size is the reciprocal of MarkovianUtil.CalculateAlpha for Matrix and is
            // computed once per run.
            double alpha = 1 / MarkovianUtil.CalculateAlpha(Matrix);

            using (IBufferProvider bufferProvider = BufferProviderFactory.Make())
            {
                IVector<double> vCurrent = bufferProvider.GetCompatibleVector(InitialGuess);

                long it = 0;
                double diff;
                do
                {
                    // Save to the buffer
                    Matrix.MultiplyFromLeft(ResultVector, vCurrent);

                    // Without RightVector the step targets the homogeneous system Matrix * x = 0.
                    if (RightVector != null)
                    {
                        vCurrent.Add(RightVector, -1);
                    }

                    // Power iteration
                    double scale = vCurrent.L1Norm() * alpha;
                    // x = x + alpha * (Matrix * x - RightVector). diff is the L1 size of the step
                    // just applied. Example: alpha = 0.5 and a residual L1 norm of 0.2 give diff =
                    // 0.1.
                    ResultVector.Add(vCurrent, alpha);

                    diff = scale;
                }
                while (!CheckCompletionAndReport(diff, ++it));
            }
        }
    }
}
