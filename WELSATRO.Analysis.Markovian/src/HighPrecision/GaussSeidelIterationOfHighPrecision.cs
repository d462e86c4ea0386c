using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Markovian.Steadystate;
using PeterO;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Markovian.HighPrecision
{
    /// <summary>
    /// Provides an implementation of Gauss-Seidel and 
    /// Successive Over-relaxation methods using high precision numbers of PeterO numbers library.
    /// </summary>
    public class GaussSeidelIterationOfHighPrecision
        : AbstractIterativeSolverOfHighPrecision, IRelaxedLinearEquationSolver<EFloat>
    {
        #region Inputs

        /// <summary>
        /// Returns or sets the context, which defines capacities of high precision math operations.
        /// </summary>
        [Input]
        public EContext PrecisionContext { get; set; }
        public IMatrix<EFloat> Matrix { get; set; }
        public IVector<EFloat> RightVector { get; set; }
        public IVector<EFloat> InitialGuess { get; set; }

        #endregion
        #region Outputs
        
        /// <summary>
        /// Returns the result vector after the iteration.
        /// </summary>
        public IVector<EFloat> ResultVector { get { return InitialGuess; } }

        #endregion
        #region Parameters

        /// <summary>
        /// Returns or sets the relaxation value.
        /// Set to <b>1.0</b> for the Gauss-Seidel sequential iteration.
        /// </summary>
        public EFloat Relaxation { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Instantiates a new object of type <see cref="GaussSeidelIterationOfHighPrecision"/> and initializes its properties.
        /// </summary>
        public GaussSeidelIterationOfHighPrecision()
        {
            Relaxation = EFloat.One;
        }

        #endregion
        #region Algorithm

        /// <summary>
        /// Solves x A = b row by row in place, so each update uses the components already updated
        /// in the same sweep.
        /// </summary>
        protected override void DoExecute()
        {
            base.DoExecute();
            // A zero diagonal entry makes the division below fail.
            IVector<EFloat> diagonal = Matrix.GetDiagonal();
            // The diagonal is removed from the product matrix, so the scalar product covers only
            // the other entries.
            var axMatrix = Matrix.GetPartial(PartialMask.OffDiagonal);

            long iteration = 0;
            EFloat residualSum;
            var vmsp = OperationContext.Default.GetOperation<IVectorMatrixScalarProductWithColumnOperation<EFloat>>(OperationName.VectorMatrixScalarProductWithColumn, axMatrix, ResultVector);
            do
            {
                residualSum = EFloat.Zero;
                for (long i = 0; i < ResultVector.Length; ++i)
                {
                    EFloat oldValue = this.ResultVector[i];
                    EFloat scalarProduct = vmsp.Invoke(axMatrix, ResultVector, i);
                    // The relaxed update is x_i = w (b_i - sum) / a_ii + (1 - w) x_i. With w = 1
                    // this is plain Gauss-Seidel.
                    EFloat e1 = Relaxation.Multiply(
                        RightVector[i].Subtract(scalarProduct, PrecisionContext)
                        , PrecisionContext).Divide(diagonal[i], PrecisionContext);
                    EFloat e2 = EFloat.One.Subtract(Relaxation, PrecisionContext).Multiply(oldValue, PrecisionContext);
                    EFloat newValue = e1.Add(e2, PrecisionContext);                 
                    // The sum of absolute changes over the sweep is what decides completion.
                    residualSum = residualSum.Add(newValue.Subtract(oldValue, PrecisionContext).Abs(PrecisionContext));
                    ResultVector[i] = newValue;
                }
            } while (!CheckCompletionAndReport(residualSum, ++iteration));
        }

        #endregion
    }
}
