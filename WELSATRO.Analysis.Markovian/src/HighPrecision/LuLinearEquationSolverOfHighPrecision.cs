/*
 * Solves the transposed system x·A = b (that is, A^T x = b) in high precision. It factors an
 * explicit copy of A with the injected LU algorithm in Crout mode, then substitutes through the
 * transposed factors. The forward pass solves U^T y = b. The backward pass solves L^T x = y,
 * writing into InitialGuess, which is also ResultVector. A near-zero last pivot is allowed once,
 * by fixing that unknown to 1 when its right-hand entry is also zero.
 */
namespace WELSATRO.Analysis.Markovian.HighPrecision
{
    using System;
    using PeterO.Numbers;
    using Common.Algorithm;
    using Common.Algorithm.Metadata;
    using Common.Factory;
    using Common.Math;
    using Common.Math.Matrix;
    using Common.Math.Vector;
    using Decomposition;

    public class LuLinearEquationSolverOfHighPrecision
        : AbstractAlgorithm, ILinearEquationSolver<EFloat>
    {
        [Input]
        public EContext PrecisionContext { get; set; }

        /// <summary>
        /// Below this magnitude a norm, a pivot or a right-hand entry counts as zero. It is
        /// converted to EFloat from this double at the start of each run.
        /// </summary>
        private const double Epsilon = 1e-12;

        public IMatrix<EFloat> Matrix { get; set; }
        public IVector<EFloat> RightVector { get; set; }
        public IVector<EFloat> InitialGuess { get; set; }
        /// <summary>
        /// The solution is written into InitialGuess, so that vector must exist and have the length
        /// of RightVector.
        /// </summary>
        public IVector<EFloat> ResultVector
        {
            get { return InitialGuess; }
        }

        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        [Dependency]
        [ProvidedInputs("DecompositionMethod", "Matrix")]
        public ILuDecompositionAlgorithm<EFloat> LuDecompositionAlgorithm { get; set; }

        protected override void DoExecute()
        {
            EFloat epsilon = EFloat.FromDouble(Epsilon);

            // Explictify the matrix
            var matrix = Matrices.ToExplicit(Matrix);

            // Compute LU decomposition
            LuDecompositionAlgorithm.DecompositionMethod = DecompositionMethod.Crout;
            LuDecompositionAlgorithm.Matrix = matrix;

            ProgressReporter.ReportMessage(
                ReportMessageLevel.FrequentDiagnostics,
                "Beginning Crout LU decomposition...");

            LuDecompositionAlgorithm.Execute();
            IMatrix<EFloat> u = LuDecompositionAlgorithm.UMatrix;
            IMatrix<EFloat> l = LuDecompositionAlgorithm.LMatrix;

            ProgressReporter.ReportMessage(
                ReportMessageLevel.FrequentDiagnostics,
                "Finished Crout LU decomposition...");

            using (var bufferProvider = BufferProviderFactory.Make())
            {
                // Forward substitution
                IVector<EFloat> intermediateResult = bufferProvider.GetCompatibleVector(RightVector);

                // A right side whose L1 norm is at most epsilon is treated as zero. The forward
                // pass is then skipped, and intermediateResult stays as the buffer provider
                // returned it.
                if (RightVector.L1Norm().CompareTo(epsilon) > 0)
                {
                    CancellationToken.ThrowIfCancellationRequested();

                    ProgressReporter.ReportMessage(
                        ReportMessageLevel.FrequentDiagnostics,
                        "Performing forward substitution for matrix U...");

                    // Computes y[i] = (b[i] - sum over j<i of y[j]*U[j,i]) / U[i,i]. Example:
                    // A=[[4,2],[6,5]] gives U[0,1]=0.5 and L=[[4,0],[6,2]]; with b=(10,7), y=(10,
                    // 7-10*0.5) = (10,2).
                    for (long i = 0; i < intermediateResult.Length; i++)
                    {
                        // Calculate the sum
                        EFloat sum = EFloat.Zero;
                        for (int j = 0; j < i; j++)
                        {
                            sum = sum.Add(intermediateResult[j].Multiply(u[j, i], PrecisionContext), PrecisionContext);
                        }
                        
                        intermediateResult[i] = RightVector[i].Subtract(sum, this.PrecisionContext)
                            .Divide(u[i, i], PrecisionContext);
                    }
                }
                else
                {
                    ProgressReporter.ReportMessage(
                        ReportMessageLevel.FrequentDiagnostics,
                        "Skipping forward substitution for matrix U because of zero right side vector...");
                }

                // Backward substitution
                CancellationToken.ThrowIfCancellationRequested();

                ProgressReporter.ReportMessage(
                    ReportMessageLevel.FrequentDiagnostics,
                    "Performing back substitution for matrix L...");

                // Three cases follow from the last pivot. If it is near zero and the right-hand
                // entry is not, the system is inconsistent. If both are near zero, the free
                // unknown is set to 1. Otherwise it is an ordinary division, which also covers a
                // value exactly equal to epsilon.
                long iLast = intermediateResult.Length - 1;
                EFloat lastElement = l[iLast, iLast].Abs(PrecisionContext);
                EFloat rightElement = intermediateResult[iLast].Abs(PrecisionContext);

                if (lastElement.CompareTo(epsilon) < 0
                    && rightElement.CompareTo(epsilon) > 0)
                {
                    throw new AlgorithmException("Inconsistent linear equation system");
                }
                else if (lastElement.CompareTo(epsilon) < 0
                    && rightElement.CompareTo(epsilon) < 0)
                {
                    ProgressReporter.ReportMessage(
                        ReportMessageLevel.FrequentDiagnostics,
                        "Setting the free parameter of the solution to 1");

                    InitialGuess[iLast] = EFloat.One;
                }
                else
                {
                    InitialGuess[iLast] = intermediateResult[iLast].Divide(l[iLast, iLast], PrecisionContext);
                }

                // Computes x[i] = (y[i] - sum over j>i of x[j]*L[j,i]) / L[i,i]. In the example,
                // x1=2/2=1 and x0=(10-1*6)/4=1, and x·A=(10,7) as required. Only the last unknown
                // may be free, so any other near-zero pivot throws.
                for (long i = iLast - 1; i >= 0; i--)
                {
                    if (l[i, i].Abs(PrecisionContext).CompareTo(epsilon) < 0)
                    {
                        throw new AlgorithmException("More than one free parameter in the linear equation system");
                    }

                    EFloat sum = EFloat.Zero;
                    for (long j = iLast; j > i; j--)
                    {
                        sum = sum.Add(InitialGuess[j].Multiply(l[j, i], PrecisionContext), PrecisionContext);
                    }

                    InitialGuess[i] = intermediateResult[i].Subtract(sum, PrecisionContext)
                        .Divide(l[i, i], PrecisionContext);
                }
            }

            ProgressReporter.ReportMessage(
                ReportMessageLevel.FrequentDiagnostics,
                "Substitutions finished.");
		}
    }
}
