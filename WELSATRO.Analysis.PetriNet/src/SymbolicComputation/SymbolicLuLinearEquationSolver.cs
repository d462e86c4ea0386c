/*
 * Solves a symbolic linear system by a Crout LU decomposition followed by two substitution passes
 * that share one intermediate vector. The dependency algorithm is configured and run first.
 * Forward substitution over the U factor then fills the intermediate vector, and back substitution
 * over the L factor writes the solution. ResultVector is the InitialGuess vector itself, so the
 * caller's vector is overwritten in place and later steps read entries that are already solved.
 * The policy decides whether intermediate sums and each result entry are passed through Reduce.
 */
using System;
using System.Linq;
using System.Threading;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using ZetaModelChecker.TemporalLogics.Arithmetic;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace WELSATRO.Analysis.PetriNet.SymbolicComputation
{
	public class SymbolicLuLinearEquationSolver : AbstractAlgorithm
	{
		[Input]
		public SymbolicEvaluationPolicy Policy { get; set; }

		[Input]
		public Func<Expression, Expression> Reduce { get; set; }

		[Input]
		public IConstantProvider Constants { get; set; }

		[Input]
		public IMatrix<Expression> Matrix { get; set; }

		[Input]
		public IVector<Expression> RightVector { get; set; }

		[Input]
		public IVector<Expression> InitialGuess { get; set; }

		/// <summary>
		/// Returns the same object as InitialGuess, so InitialGuess must be set and writable before
		/// execution.
		/// </summary>
		[Output]
		public IVector<Expression> ResultVector => InitialGuess;

		[Dependency]
		[ProvidedInputs("DecompositionMethod", "Matrix")]
		public SymbolicLuDecompositionAlgorithm LuDecompositionAlgorithm { get; set; }

		[Input] public bool RankDeficient { get; set; } = true;

		protected override void DoExecute()
		{
			var explicitMatrix = Matrices.ToExplicit(Matrix);

			LuDecompositionAlgorithm.DecompositionMethod = DecompositionMethod.Crout;
			LuDecompositionAlgorithm.Matrix = explicitMatrix;

			// perform LU-decomposition first
			ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Beginning Crout LU decomposition...");
			LuDecompositionAlgorithm.Execute();
			var u = LuDecompositionAlgorithm.UMatrix;
			var l = LuDecompositionAlgorithm.LMatrix;
			ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Finished Crout LU decomposition...");

			// perform forward substitution for first matrix
			var sharedSubstitionVector = Vectors.NewArray(Matrix.Columns, Constants.Zero());
			// With a null or all-zero right side, the intermediate vector stays all zeros, and
			// only the free parameter can make the solution nonzero.
			if (RightVector != null && RightVector.Any(e => !e.Equals(Constants.Zero()))) {
				CancellationToken.ThrowIfCancellationRequested();
				ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Performing forward substitution for matrix U...");
				for (var i = 0; i < sharedSubstitionVector.Length; ++i) {
					var sum = Constants.Zero();

					for (var j = 0; j < i; ++j) {
						// Entry j of the intermediate vector is combined with u[j, i], which reads
						// column i of U above the diagonal.
						sum += sharedSubstitionVector[j] * u[j, i];
					}

					if (Policy >= SymbolicEvaluationPolicy.ReduceExpressions) {
						sum = Reduce(sum);
					}

					sharedSubstitionVector[i] = (RightVector[i] - sum) / u[i, i];
				}
			}
			else {
				ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Skipping forward substitution for matrix U because of zero right side vector...");
			}

			// perform back substitution for second matrix
			CancellationToken.ThrowIfCancellationRequested();
			ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Performing back substitution for matrix L...");
			var j_n = sharedSubstitionVector.Length - 1;
			// In the rank-deficient case the last unknown is fixed at one. With three unknowns,
			// result[2] = 1, then result[1] = (z[1] - result[2] * l[2, 1]) / l[1, 1], and
			// result[0] uses both.
			if (RankDeficient) {
				ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Setting the free parameter of the solution to 1");
				InitialGuess[j_n] = Constants.One();
			}
			else {
				ResultVector[j_n] = sharedSubstitionVector[j_n] / l[j_n, j_n];
			}
			for (var j_k = j_n - 1; j_k >= 0; --j_k) {
				// A zero pivot before the last position means the system has a second free
				// parameter, and this solver rejects it.
				if (l[j_k, j_k].IsZero()) {
					throw new AlgorithmException("More than one free parameter in the linear equation system");
				}

				var sum = Constants.Zero();
				for (var jl = j_n; jl > j_k; --jl) {
					sum += InitialGuess[jl] * l[jl, j_k];
				}

				if (Policy >= SymbolicEvaluationPolicy.ReduceExpressions) {
					sum = Reduce(sum);
				}

				ResultVector[j_k] = (sharedSubstitionVector[j_k] - sum) / l[j_k, j_k];
				if (Policy >= SymbolicEvaluationPolicy.ReduceResults) {
					ResultVector[j_k] = Reduce(ResultVector[j_k]);
				}
			}

			ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Substitutions finished.");
		}
	}
}
