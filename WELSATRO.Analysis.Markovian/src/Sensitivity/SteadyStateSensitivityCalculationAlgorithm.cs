/*
 * Computes one steady-state reward sensitivity: it builds the right side -π·DerivedGeneratorMatrix
 * from the state probabilities π, solves x·GeneratorMatrix = right side with BiCGSTAB from a
 * uniform start, shifts x by -π when its entries do not sum to about zero, and returns
 * x·RewardVector. The right side and the start vector both come from a buffer provider that is
 * disposed at the end of the using block. Cancellation is checked between the stages.
 */
using System;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Markovian.Steadystate;

namespace WELSATRO.Analysis.Markovian.Sensitivity
{
    public class SteadyStateSensitivityCalculationAlgorithm : AbstractAlgorithm
    {
        [Input]
        public IVector<double> StateProbabilityVector { get; set; }

        [Input]
        public IVector<double> RewardVector { get; set; }

        [Input]
        public IMatrix<double> GeneratorMatrix { get; set; }

        [Input]
        public IMatrix<double> DerivedGeneratorMatrix { get; set; }

        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        [Input]
        [Optional]
        public string SensitivityParameterName { get; set; }

        [Input]
        [Optional]
        public string RewardConfigurationName { get; set; }

        [Output]
        public double Sensitivity { get; private set; }

        protected override void DoExecute()
        {
            // The header message is logged only when both optional names are given.
            if (SensitivityParameterName != null && RewardConfigurationName != null)
            {
                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating sensitivity of reward '{0}' for parameter '{1}'", RewardConfigurationName, SensitivityParameterName);
            }
            ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating right side...");
            
            using (var bufferProvider = BufferProviderFactory.Make())
            {
                var rightSide = bufferProvider.GetCompatibleVector<double>(StateProbabilityVector);
                // MultiplyFromLeft treats the vector as a row, so this is the product
                // π·DerivedGeneratorMatrix, negated on the next line.
                DerivedGeneratorMatrix.MultiplyFromLeft(StateProbabilityVector, rightSide);
                rightSide.Scale(-1);
                CancellationToken.ThrowIfCancellationRequested();

                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating sensitivity vector...");
                // Starts from a vector of GeneratorMatrix.Rows entries each equal to 1/Rows, for
                // example 0.25 each for four states; the NullProgressReporter keeps the solver's
                // own messages out of this algorithm's report.
                var bicgstabIteration = new BicgstabIteration()
                {
                    Matrix = GeneratorMatrix,
                    BufferProviderFactory = BufferProviderFactory,
                    InitialGuess = bufferProvider.GetLeftCompatibleVector<double>(GeneratorMatrix).Set(Vectors.Constant<double>(GeneratorMatrix.Rows, 1.0 / GeneratorMatrix.Rows)),
                    RightVector = rightSide,
                    Tolerance = 1e-10,
                    ConvergenceRequired = true,
                    ProgressReporter = new NullProgressReporter("BiCGSTAB"),
                    CancellationToken = CancellationToken
                };
                bicgstabIteration.Execute();
                CancellationToken.ThrowIfCancellationRequested();

                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Postprocessing sensitivity vector...");
                var sum = bicgstabIteration.ResultVector.ScalarProduct(Vectors.Constant<double>(bicgstabIteration.ResultVector.Length, 1.0));
                // The entry sum is taken as a scalar product with an all-ones vector; if it
                // exceeds 1e-10 in size, π is subtracted once, which lowers the sum by the sum of
                // π's entries.
                if (Math.Abs(sum) > 1e-10)
                {
                    bicgstabIteration.ResultVector.Add(StateProbabilityVector, -1);
                }
                // The sum is recomputed after the shift and only reported, not checked.
                sum = bicgstabIteration.ResultVector.ScalarProduct(Vectors.Constant<double>(bicgstabIteration.ResultVector.Length, 1.0));
                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Residual: {0}", sum);
                CancellationToken.ThrowIfCancellationRequested();

                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating sensitivity...");
                // The sensitivity is the reward-weighted sum of the adjusted vector's entries.
                Sensitivity = bicgstabIteration.ResultVector.ScalarProduct(RewardVector);
            }
        }
    }
}
