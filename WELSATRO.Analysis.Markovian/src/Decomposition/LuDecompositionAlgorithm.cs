/*
 * Factors a matrix into a lower triangular L and an upper triangular U whose product equals the
 * input, computing in place on Matrix. DoExecute picks the Doolittle or the Crout loop from
 * DecompositionMethod. During the loop, each variant stores both factors in Matrix: the full
 * triangle of one factor and the strict triangle of the other. Afterwards it copies them into
 * LMatrix and UMatrix and restores the implicit unit diagonal by adding an identity matrix. The
 * input matrix is destroyed by the run, and cancellation is checked twice per outer step.
 */
using System;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Markovian.Steadystate;

namespace WELSATRO.Analysis.Markovian.Decomposition
{
    public class LuDecompositionAlgorithm : AbstractAlgorithm, ILuDecompositionAlgorithm<double>
    {
        public DecompositionMethod DecompositionMethod { get; set; }

        public IMatrix<double> Matrix { get; set; }

        public IMatrix<double> LMatrix { get; private set; }

        public IMatrix<double> UMatrix { get; private set; }

        /// <summary>
        /// Processes column i in two passes: first rows 0..i of U, then the rows of L below i. Each
        /// entry uses only entries already finished in earlier columns or higher rows. Example with
        /// A=[[4,3],[6,3]]: U00=4, L10=6/4=1.5, U01=3, and U11=3−1.5·3=−1.5.
        /// </summary>
        private void ComputeDoolittle()
        {
      
            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Computing Doolittle LU decomposition...");
            // Both loop bounds use Matrix.Rows, so the matrix is assumed to be square.
            for (int i = 0; i < Matrix.Rows; i++)
            {
                CancellationToken.ThrowIfCancellationRequested();
                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Computing column {0} of matrix U...", i + 1);

                for (int i0 = 0; i0 < i + 1; i0++)
                {
                    double sum = 0;
                    for (int a = 0; a < i0; a++) 
                    {
                        sum += Matrix[i0, a] * Matrix[a, i];
                    }
                    Matrix[i0,i] -= sum;
                }
                CancellationToken.ThrowIfCancellationRequested();
                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Computing column {0} of matrix L...", i + 1);

                for (int j = i + 1; j < Matrix.Rows; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < i; k++)
                    {
                        sum += Matrix[j, k] * Matrix[k, i];
                    }
                    // No row exchanges are made, so every U diagonal entry must be nonzero; in
                    // double arithmetic a zero divisor gives infinity or NaN rather than an
                    // exception.
                    Matrix[j, i] = (Matrix[j, i] - sum) / Matrix[i, i];
                }
            }

            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Doolittle LU decomposition completed.");
            UMatrix = Matrix.GetPartial(PartialMask.UpperTriangular);
            // The diagonal slots hold U during the loop, so L's unit diagonal exists only
            // implicitly and is restored here by adding the identity to the strict lower part.
            LMatrix = Matrices.LinearCombination(Matrix.Rows, Matrix.Columns, new[] { Matrices.WithWeight(
                Matrix.GetPartial(PartialMask.StrictLowerTriangular), 1.0), Matrices.WithWeight(Matrices.Identity<double>(Matrix.Rows), 1.0) });
        }
      
        /// <summary>
        /// Mirrors Doolittle by rows: row i of L up to the diagonal, then the rest of row i of U
        /// divided by L_ii. With A=[[4,3],[6,3]]: L00=4, U01=3/4=0.75, L10=6, and
        /// L11=3−0.75·6=−1.5.
        /// </summary>
        private void ComputeCrout()
        {
            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Computing Crout LU decomposition...");
            for (int i = 0; i < Matrix.Rows; i++)
            {
                CancellationToken.ThrowIfCancellationRequested();
                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Computing row {0} of matrix L...", i + 1);

                for (int j = 0; j < i + 1; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < j; k++)
                    {
                        sum += Matrix[k, j] * Matrix[i, k];
                    }
                    Matrix[i, j] -= sum;
                }
                CancellationToken.ThrowIfCancellationRequested();
                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Computing row {0} of matrix U...", i + 1);

                for (int j = i + 1; j < Matrix.Rows; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < i; k++)
                    {
                        sum += Matrix[k, j] * Matrix[i, k];
                    }
                    Matrix[i, j] = (Matrix[i, j] - sum) / Matrix[i, i];
                }
            }
            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Crout LU decomposition completed.");
            LMatrix = Matrix.GetPartial(PartialMask.LowerTriangular);
            // Here the diagonal slots hold L, so U's unit diagonal is put back through the
            // identity term.
            UMatrix = Matrices.LinearCombination(Matrix.Rows, Matrix.Columns, new[] { Matrices.WithWeight(Matrix.GetPartial(
                PartialMask.StrictUpperTriangular), 1.0), Matrices.WithWeight(Matrices.Identity<double>(Matrix.Rows), 1.0) });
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
                    // Reached only for values outside the enum, such as a cast integer; an unset
                    // property is 0 and runs Doolittle.
                    throw new ArgumentException("DecompositionMethod");
            }
        }
    }
}
