/*
 * Runs the weighted Jacobi iteration for A x = b in place on InitialGuess. Each sweep forms the
 * off-diagonal product from the whole previous iterate, divides by the diagonal, and blends the
 * result with the old value by Relaxation. Sweeps repeat until the completion check on the L1 norm
 * of the change succeeds.
 */
namespace WELSATRO.Analysis.Markovian.Steadystate
{
    using System;

    using WELSATRO.Analysis.Common.Algorithm;
    using WELSATRO.Analysis.Common.Algorithm.Metadata;
    using WELSATRO.Analysis.Common.Factory;
    using WELSATRO.Analysis.Common.Math;
    using WELSATRO.Analysis.Common.Math.Matrix;
    using WELSATRO.Analysis.Common.Math.Vector;


    /// <summary>
    /// Solver implementation of the Jacobi iteration.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This implementation is based on [1].
    /// </para>
    /// <para>
    /// <b>References:</b>
    /// <list type="number">
    ///     <item>
    ///         <description>Iterative Methods for Sparse LinearSystems, 1996, Y. Saad.</description>
    ///     </item>
    /// </list>
    /// </para>
    /// </remarks>
    public class JacobiIteration : AbstractIterativeSolver, IRelaxedLinearEquationSolver<double>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="JacobiIteration"/> class.
        /// </summary>
        public JacobiIteration()
        {
            // Relaxation 1 gives plain Jacobi; values between 0 and 1 damp each step toward the
            // old value.
            Relaxation = 1;
        }
        #endregion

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

        /// <inheritdoc />
        public double Relaxation { get; set; }
        #endregion

        #region Protected Members

        /// <inheritdoc />
        protected override void DoExecute()
        {
            base.DoExecute();

            // Extract D, L and U
            IVector<double> diagonal = Matrix.GetDiagonal();
            // Only the off-diagonal part is multiplied in each sweep. The diagonal is applied
            // separately as a divisor, so every diagonal entry must be nonzero.
            IMatrix<double> strictTriangle = Matrix.GetPartial(PartialMask.OffDiagonal);

            using (IBufferProvider bufferProvider = BufferProviderFactory.Make())
            {
                // Create buffer vector
                IVector<double> vCurrent = bufferProvider.GetCompatibleVector(InitialGuess);

                long it = 0;
                double diff;
                do
                {
                    // vCurrent is computed from the complete old iterate before any entry changes,
                    // which makes this Jacobi rather than Gauss-Seidel. It holds (off-diagonal
                    // part)·x - b, hence the negation below.
                    strictTriangle.MultiplyFromLeft(ResultVector, vCurrent);
                    vCurrent.Add(RightVector, -1);

                    double innerIt = 0;
                    for (long i = 0; i < ResultVector.Length; i++)
                    {
                        double oldValue = ResultVector[i];
                        // For diagonal 4, vCurrent[i] = -8, old value 1 and Relaxation 0.5, the
                        // new value is 0.5*(8/4) + 0.5*1 = 1.5.
                        double newValue = (Relaxation * -vCurrent[i] / diagonal[i]) + ((1 - Relaxation) * oldValue);
                        innerIt += Math.Abs(newValue - oldValue);
                        ResultVector[i] = newValue;
                    }

                    // diff is the L1 norm of the change over this sweep. The do-while always runs
                    // at least one sweep, and ++it passes the number of finished sweeps.
                    diff = innerIt;
                }
                while (!CheckCompletionAndReport(diff, ++it));
            }
        }
        #endregion
    }
}
