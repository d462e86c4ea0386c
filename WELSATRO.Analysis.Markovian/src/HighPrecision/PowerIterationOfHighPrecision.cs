/*
 * Iterates x ← x + alpha·(x·Matrix − b), whose fixed point satisfies x·Matrix = b. Here alpha is
 * the reciprocal of MarkovianUtil.CalculateAlpha on Matrix, and a null RightVector means b = 0.
 * InitialGuess is updated in place and is returned as ResultVector. After each pass, the scaled L1
 * norm of the correction goes to CheckCompletionAndReport, which decides whether to stop.
 */
namespace WELSATRO.Analysis.Markovian.HighPrecision
{
    using PeterO.Numbers;
    using Common.Algorithm;
    using Common.Algorithm.Metadata;
    using Common.Factory;
    using Common.Math;
    using Common.Math.Matrix;
    using Common.Math.Vector;
    using ZetaModelChecker.TemporalLogics.Arithmetic;

    public class PowerIterationOfHighPrecision
        : AbstractIterativeSolverOfHighPrecision, ILinearEquationSolver<EFloat>
    {
        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        [Input]
        public EContext PrecisionContext { get; set; }

        public IMatrix<EFloat> Matrix { get; set; }

        public IVector<EFloat> RightVector { get; set; }

        public IVector<EFloat> InitialGuess { get; set; }

        public IVector<EFloat> ResultVector
        {
            get { return InitialGuess; }
        }

        protected override void DoExecute()
        {
            base.DoExecute();

            EFloat alpha = EFloat.One.Divide(MarkovianUtil.CalculateAlpha(Matrix, PrecisionContext), PrecisionContext);
            using (var bufferProvider = BufferProviderFactory.Make())
            {
                var tempVector = bufferProvider.GetCompatibleVector(InitialGuess);

                long iterationCount = 0;
                EFloat error;
                do
                {
                    Matrix.MultiplyFromLeft(ResultVector, tempVector);

                    if (RightVector != null)
                    {
                        tempVector.Add(RightVector, -1);
                    }

                    // The reported error is the L1 norm of the correction about to be applied,
                    // computed in EFloat.
                    EFloat tempVectorNorm = tempVector.L1Norm().Multiply(alpha, PrecisionContext);

                    // The step weight passes through double, so the update is not carried out at
                    // PrecisionContext precision.
                    ResultVector.Add(tempVector, alpha.ToDouble());

                    error = tempVectorNorm;
                } while (!CheckCompletionAndReport(error, ++iterationCount));
            }
        }
    }
}
