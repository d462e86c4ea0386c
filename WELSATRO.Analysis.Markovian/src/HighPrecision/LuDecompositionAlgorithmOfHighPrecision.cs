/*
 * Factors a square matrix into a lower and an upper triangular factor in place, using EFloat
 * arithmetic rounded by PrecisionContext. DoExecute runs the Doolittle or the Crout routine
 * according to DecompositionMethod. Either routine overwrites Matrix with both factors packed
 * together, then splits that packed form into LMatrix and UMatrix, adding an identity to supply
 * the unit diagonal. Rows are never exchanged, so the row order fixes the pivots.
 */
namespace WELSATRO.Analysis.Markovian.HighPrecision
{
    using System;
    using PeterO.Numbers;
    using Common.Algorithm;
    using Common.Algorithm.Metadata;
    using Common.Math.Matrix;
    using Decomposition;

    public class LuDecompositionAlgorithmOfHighPrecision
        : AbstractAlgorithm, ILuDecompositionAlgorithm<EFloat>
    {
        /// <summary>
        /// Any value other than Doolittle or Crout makes DoExecute throw.
        /// </summary>
        public DecompositionMethod DecompositionMethod { get; set; }

        [Input]
        public EContext PrecisionContext { get; set; }

        /// <summary>
        /// Overwritten during the run: afterwards it holds the packed factors, not the input. Its
        /// Rows count is also used as the column count.
        /// </summary>
        public IMatrix<EFloat> Matrix { get; set; }

        public IMatrix<EFloat> LMatrix { get; private set; }

        public IMatrix<EFloat> UMatrix { get; private set; }

        /// <summary>
        /// Works column by column. Entries on and above the diagonal of column i become U, and
        /// entries below become L, using only finished columns to the left and finished rows above.
        /// Example with [[4,2],[6,5]]: column 0 gives U[0,0]=4 and L[1,0]=6/4=1.5; column 1 gives
        /// U[0,1]=2 and U[1,1]=5-1.5*2=2, so L=[[1,0],[1.5,1]] and U=[[4,2],[0,2]].
        /// </summary>
        private void ComputeDoolittle()
        {
            ProgressReporter.ReportMessage(
                ReportMessageLevel.FrequentDiagnostics,
                "Computing Doolittle LU decomposition...");

            for (int i = 0; i < Matrix.Rows; i++)
            {
                CancellationToken.ThrowIfCancellationRequested();

                this.ProgressReporter.ReportMessage(
                    ReportMessageLevel.Diagnostics,
                    "Computing column {0} of matrix U...",
                    i + 1);

                // U[j,i] = A[j,i] minus the sum over k<j of L[j,k]*U[k,i]; row 0 has no sum.
                for (int j = 0; j < i + 1; j++)
                {
                    // Calculate the sum
                    EFloat sum = EFloat.Zero;
                    for (int k = 0; k < j; k++)
                    {
                        sum = sum.Add(Matrix[j, k].Multiply(Matrix[k, i], PrecisionContext), PrecisionContext);
                    }

                    Matrix[j, i] = Matrix[j, i].Subtract(sum, PrecisionContext);
                }

                CancellationToken.ThrowIfCancellationRequested();

                this.ProgressReporter.ReportMessage(
                    ReportMessageLevel.Diagnostics,
                    "Computing column {0} of matrix L...",
                    i + 1);

                // Divides by U[i,i], so this loop depends on the upper loop above having already
                // finished column i.
                for (int j = i + 1; j < Matrix.Rows; j++)
                {
                    // Calculate the sum
                    EFloat sum = EFloat.Zero;
                    for (int k = 0; k < i; k++)
                    {
                        sum = sum.Add(Matrix[j, k].Multiply(Matrix[k, i], PrecisionContext), PrecisionContext);
                    }

                    Matrix[j, i] = Matrix[j, i].Subtract(sum, PrecisionContext)
                        .Divide(Matrix[i, i], PrecisionContext);
                }
            }

            ProgressReporter.ReportMessage(
                ReportMessageLevel.FrequentDiagnostics,
                "Doolittle LU decomposition completed.");

            // The diagonal belongs to U here, so L is the strict lower part plus the identity for
            // its implied ones.
            UMatrix = Matrix.GetPartial(PartialMask.UpperTriangular);
            LMatrix = Matrices.LinearCombination(
                Matrix.Rows,
                Matrix.Columns,
                Matrices.WithWeight(Matrix.GetPartial(PartialMask.StrictLowerTriangular), 1),
                Matrices.WithWeight(Matrices.Identity<EFloat>(Matrix.Rows), 1));
        }

        /// <summary>
        /// Computes the Crout LU decomposition.
        /// </summary>
        private void ComputeCrout()
        {
            ProgressReporter.ReportMessage(
                ReportMessageLevel.FrequentDiagnostics,
                "Computing Crout LU decomposition...");

            // The row-wise mirror of Doolittle. Row i first gets its L entries up to the diagonal,
            // then its U entries to the right, divided by L[i,i]. With [[4,2],[6,5]]: L[0,0]=4,
            // U[0,1]=2/4=0.5, L[1,0]=6 and L[1,1]=5-6*0.5=2, giving L=[[4,0],[6,2]] and
            // U=[[1,0.5],[0,1]].
            for (int i = 0; i < Matrix.Rows; i++)
            {
                CancellationToken.ThrowIfCancellationRequested();

                ProgressReporter.ReportMessage(
                    ReportMessageLevel.Diagnostics,
                    "Computing row {0} of matrix L...",
                    i + 1);

                for (int j = 0; j < i + 1; j++)
                {
                    // Calculate the sum
                    EFloat sum = EFloat.Zero;
                    for (int k = 0; k < j; k++)
                    {
                        sum = sum.Add(Matrix[k, j].Multiply(Matrix[i, k], PrecisionContext), PrecisionContext);
                    }

                    Matrix[i, j] = Matrix[i, j].Subtract(sum, this.PrecisionContext);
                }

                CancellationToken.ThrowIfCancellationRequested();

                ProgressReporter.ReportMessage(
                    ReportMessageLevel.Diagnostics,
                    "Computing row {0} of matrix U...",
                    i + 1);

                for (int j = i + 1; j < Matrix.Rows; j++)
                {
                    // Calculate the sum
                    EFloat sum = EFloat.Zero;
                    for (int k = 0; k < i; k++)
                    {
                        sum = sum.Add(Matrix[k, j].Multiply(Matrix[i, k], PrecisionContext), PrecisionContext);
                    }

                    Matrix[i, j] = Matrix[i, j].Subtract(sum, PrecisionContext)
                        .Divide(Matrix[i, i], PrecisionContext);
                }
            }

            ProgressReporter.ReportMessage(
                ReportMessageLevel.FrequentDiagnostics,
                "Crout LU decomposition completed.");

            // Here L keeps the diagonal, and U gets the identity as its unit diagonal.
            LMatrix = Matrix.GetPartial(PartialMask.LowerTriangular);
            UMatrix = Matrices.LinearCombination(
                Matrix.Rows,
                Matrix.Columns,
                Matrices.WithWeight(Matrix.GetPartial(PartialMask.StrictUpperTriangular), 1),
                Matrices.WithWeight(Matrices.Identity<EFloat>(Matrix.Rows), 1));
        }

        protected override void DoExecute()
        {
            switch (DecompositionMethod)
            {
                case DecompositionMethod.Doolittle:
                    ComputeDoolittle();
                    break;
                case DecompositionMethod.Crout:
                    ComputeCrout();
                    break;
                default:
                    throw new ArgumentException("DecompositionMethod");
            }
        }
    }
}
