/*
 * Factors a square symbolic matrix into lower and upper triangular parts in place, using Doolittle
 * (unit-diagonal L) or Crout (unit-diagonal U) as selected in DoExecute. Both methods overwrite
 * Matrix with the combined factors, one column (Doolittle) or one row (Crout) at a time. They then
 * split it into LMatrix and UMatrix, adding the identity as the implicit unit diagonal.
 * EvaluationPolicy decides how often the supplied Reduce simplifies partial sums and finished
 * entries. No pivoting is done, and Matrix.Rows bounds both indices.
 */
using System;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Matrix;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;
using WELSATRO.Analysis.Common.Math.Vector;
using ZetaModelChecker.TemporalLogics.Arithmetic;

namespace WELSATRO.Analysis.PetriNet.SymbolicComputation
{
	/// <summary>
	/// This algorithm calculates the LU decomposition of a non-symmetric matrix using Doolittle factorization.
	/// </summary>
	public class SymbolicLuDecompositionAlgorithm : AbstractAlgorithm
	{
		[Input]
		public Func<Expression, Expression> Reduce { get; set; }

		[Input]
		public IConstantProvider Constants { get; set; }

		[Input]
		public DecompositionMethod DecompositionMethod { get; set; }

		/// <summary>
		/// Overwritten by the factorisation; after execution it holds the combined factors, not the
		/// input.
		/// </summary>
		[Input]
		public IMatrix<Expression> Matrix { get; set; }

		[Input]
		public SymbolicEvaluationPolicy EvaluationPolicy { get; set; }


		[Output]
		public IMatrix<Expression> LMatrix { get; private set; }

		[Output]
		public IMatrix<Expression> UMatrix { get; private set; }


        /// <summary>
		/// Implements the Doolittle algorithm for LU decomposition.
		/// </summary>

		void ComputeDoolittle()
		{
			ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Computing Doolittle LU decomposition...");
			// For column k, rows 0..k get U[i,k] = A[i,k] - sum over j<i of L[i,j]*U[j,k], then
			// rows below get L[i,k] = (A[i,k] - sum over j<k of L[i,j]*U[j,k]) / U[k,k]; the U
			// part must come first because U[k,k] is the divisor. For [[4,3],[6,3]]: k=0 gives
			// U00=4, L10=1.5; k=1 gives U01=3, U11=3-1.5*3=-1.5.
			for (int k = 0; k < Matrix.Rows; k++)
			{
				CancellationToken.ThrowIfCancellationRequested();
				ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Computing column {0} of matrix U...", k + 1);
				for (int i = 0; i < k + 1; i++)
				{
					// Compute U
					Expression sum = Constants.Zero();

					for (int j = 0; j < i; j++)
					{
						sum += Matrix[i, j] * Matrix[j, k];
					}

					// At TakeCareComputation or above, each inner sum is simplified before use; at
					// TakeCarePartial or above, the finished entries of the column are simplified
					// too.
					if(EvaluationPolicy>=SymbolicEvaluationPolicy.TakeCareComputation)
					{
						sum = Reduce(sum);
					}
					
					Matrix[i, k] = Matrix[i, k] - sum;

				}

				if(EvaluationPolicy>=SymbolicEvaluationPolicy.TakeCarePartial)
				{
					for (int i = 0; i < k + 1; i++)
					{
						Matrix[i, k] = Reduce(Matrix[i, k]);
					}
				}

				CancellationToken.ThrowIfCancellationRequested();

				ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Computing column {0} of matrix L...", k + 1);
				for (int i = k + 1; i < Matrix.Rows; i++)
				{
					// Compute L
					Expression sum = Constants.Zero();

					for (int j = 0; j < k; j++)
					{
						sum += Matrix[i, j] * Matrix[j, k];
					}
					
					if(EvaluationPolicy>=SymbolicEvaluationPolicy.TakeCareComputation)
					{
						sum = Reduce(sum);
					}

					// Divides by the diagonal entry as computed, with no row exchange.
					Matrix[i, k] = (Matrix[i, k] - sum) / ( Matrix[k, k]);

				}

				if(EvaluationPolicy>=SymbolicEvaluationPolicy.TakeCarePartial)
				{
					for (int i = k + 1; i < Matrix.Rows; i++)
					{
						Matrix[i, k] = Reduce(Matrix[i, k]);
					}
				}

			}

			ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Doolittle LU decomposition completed.");

			// extract L and U
            UMatrix = Matrix.GetPartial(PartialMask.UpperTriangular);
            // L is the strictly lower part plus the identity, since the unit diagonal is not
            // stored; U keeps the diagonal.
            LMatrix = Matrices.LinearCombination(Matrix.Rows, Matrix.Columns, new[] { Matrix.GetPartial(PartialMask.StrictLowerTriangular).WithWeight(1.0), Matrices.Identity<Expression>(Matrix.Rows).WithWeight(1.0) });
		}


		/// <summary>
		/// Implements the Crout Method.
		/// </summary>
		void ComputeCrout()
		{
			ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Computing Crout LU decomposition...");

			// Row k gets L[k,i] = A[k,i] - sum over j<i of U[j,i]*L[k,j] for i<=k, then U[k,i] =
			// (A[k,i] - sum over j<k of U[j,i]*L[k,j]) / L[k,k] to its right. For [[4,3],[6,3]]:
			// k=0 gives L00=4, U01=0.75; k=1 gives L10=6, L11=3-0.75*6=-1.5.
			for (int k = 0; k < Matrix.Rows; k++)
			{
				CancellationToken.ThrowIfCancellationRequested();

				ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Computing row {0} of matrix L...", k + 1);
				for (int i = 0; i < k + 1; i++)
				{
					Expression temp_sum = Constants.Zero();

					// Compute L
					for (int j = 0; j < i; j++)
					{
						temp_sum += Matrix[j, i] * Matrix[k, j];
					}
					
					if(EvaluationPolicy>=SymbolicEvaluationPolicy.TakeCareComputation)
					{
						temp_sum = Reduce(temp_sum);
					}
					
					Matrix[k, i] = Matrix[k, i] - temp_sum;
				}

				if(EvaluationPolicy>=SymbolicEvaluationPolicy.TakeCarePartial)
				{
					for (int i = 0; i < k + 1; i++)
					{
						Matrix[k, i] = Reduce(Matrix[k, i]);
					}
				}

				CancellationToken.ThrowIfCancellationRequested();

				ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Computing row {0} of matrix U...", k + 1);
				for (int i = k + 1; i < Matrix.Rows; i++)
				{
					// Compute U
					Expression temp_sum = Constants.Zero();

					for (int j = 0; j < k; j++)
					{
						temp_sum += Matrix[j, i] * Matrix[k, j];
					}
					
					if(EvaluationPolicy>=SymbolicEvaluationPolicy.TakeCareComputation)
					{
						temp_sum = Reduce(temp_sum);
					}
					
					Matrix[k, i] = (Matrix[k, i] - temp_sum) / ( Matrix[k, k]);
				}

				if(EvaluationPolicy>=SymbolicEvaluationPolicy.TakeCarePartial)
				{
					for (int i = k + 1; i < Matrix.Rows; i++)
					{
						Matrix[k, i] = Reduce(Matrix[k, i]);
					}
				}
			}

			ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Crout LU decomposition completed.");

			// extract L and U
			LMatrix = Matrix.GetPartial(PartialMask.LowerTriangular);
			// Here the diagonal belongs to L, so U is the strictly upper part plus the identity.
			UMatrix = Matrices.LinearCombination(Matrix.Rows, Matrix.Columns, new[] { Matrix.GetPartial(PartialMask.StrictUpperTriangular).WithWeight(1.0), Matrices.Identity<Expression>(Matrix.Rows).WithWeight(1.0) });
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
				// Any other method value throws instead of leaving LMatrix and UMatrix unset.
				throw new ArgumentException("DecompositionMethod");
			}
		}
	}
}
