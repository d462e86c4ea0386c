/*
 * Builds a CTMC generator matrix from an explicit state-space graph. Each state's outgoing
 * transitions become off-diagonal rates in a dense or sparse matrix. The diagonal is then set to
 * the negative row sums and kept as a separate term, so every row of the resulting linear
 * combination sums to zero. Progress runs from 0 to 0.9 while the rates are filled in, and the
 * final step completes it.
 */
using System;
using System.Linq;

using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.PetriNet.StateSpace;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.PetriNet.GeneratorComposer
{
	public class ExplicitGeneratorMatrixComposerAlgorithm : AbstractAlgorithm
	{
		#region Dependencies

		/// <summary>
		/// The buffer provider to use to obtain new vectors and matrices.
		/// </summary>
		[Dependency] public IBufferProvider OutputBufferProvider { get; set; }

		#endregion

		#region Inputs

		/// <summary>
		/// Returns the rate of each transition to use to build the stochastic process.
		/// </summary>
		[Input] public ITransitionRateProvider<double> TransitionRateProvider { get; set; }

		/// <summary>
		/// The generated CTMC model state space.
		/// </summary>
		[Input] public StateSpaceGraph ModelStateSpace { get; set; }

		/// <summary>
		/// Determines if a dense or a sparse matrix should be created.
		/// </summary>
		[Input] public bool CreateDenseMatrix { get; set; }

		#endregion

		#region Outputs

		/// <summary>
		/// The generator matrix.
		/// </summary>
		[Output] public IMatrix<double> GeneratorMatrix { get; set; }

		#endregion

		protected override void DoExecute()
		{
			ProgressReporter.ReportMessage(ReportMessageLevel.Primary, "Filling in the {0} generator matrix...", CreateDenseMatrix ? "dense" : "sparse");
			var nrStates = ModelStateSpace.NumberOfStates;
			var numberOfTransitions = ModelStateSpace.NumberOfTransitions;
			var numberOfTransitionsSoFar = 0L;
			// For example, 250 transitions give a threshold of 2. With fewer than 100 transitions
			// the threshold is 0, so progress is reported after every state.
			var eachPercentReportThreshold = numberOfTransitions / 100;
			var eachPercentCurrentReporter = 0L;
			ProgressReporter.ReportPercentage(0);
			IMatrix<double> matrix;
			if (!CreateDenseMatrix)
				matrix = OutputBufferProvider.GetSparseMatrix<double>(nrStates, nrStates);
			else
				matrix = Matrices.NewGeneralMatrix<double>(nrStates, nrStates);
			foreach(var markingSource in ModelStateSpace.StatesByHash.Values)
			{
				CancellationToken.ThrowIfCancellationRequested();
				foreach (var transitionToTargetState in markingSource.ReachableMarkings)
				{
					var reachableMarking = transitionToTargetState.Key;
					var markingTarget = transitionToTargetState.Value;
					// The += sums the rates of several transitions that lead to the same target. A
					// self-loop adds to the diagonal entry, but the row sum below cancels it
					// again.
					matrix[markingSource.Index, markingTarget.Index] += TransitionRateProvider[reachableMarking];
					numberOfTransitionsSoFar++;
					eachPercentCurrentReporter++;
				}
				// Checked only after a state's transitions are all processed, so the count may
				// overshoot the threshold.
				if (eachPercentCurrentReporter >= eachPercentReportThreshold)
				{
					// Scaled to 0.9 because the diagonal step that follows accounts for the last
					// tenth.
					ProgressReporter.ReportPercentage((double) numberOfTransitionsSoFar / numberOfTransitions * 0.9);
					eachPercentCurrentReporter = 0;
				}
			}
			CancellationToken.ThrowIfCancellationRequested();
			ProgressReporter.ReportPercentage(0.9);
			ProgressReporter.ReportMessage(ReportMessageLevel.Primary, "Computing the diagonal...");
			// Multiplying by a vector of -1 yields negative row sums; for example, row [0, 2, 3]
			// gives -5.
			var temporaryVector = Vectors.Constant(matrix.Columns, -1.0);
			var diagonal = OutputBufferProvider.GetVector<double>(matrix.Rows);
			matrix.MultiplyFromRight(temporaryVector, diagonal);
			// The two terms are kept separate rather than added into one matrix; IndexOfDiagonal =
			// 1 marks the second term as the diagonal.
			var generatorMatrix = Matrices.LinearCombination<double>(matrix.Rows, matrix.Columns);
			generatorMatrix.Terms.Add(Matrices.WithWeight(matrix, +1));
			generatorMatrix.Terms.Add(Matrices.WithWeight(Matrices.Diagonal(diagonal), +1));
			generatorMatrix.IndexOfDiagonal = 1;
			GeneratorMatrix = generatorMatrix;
			// In the sparse case the nonzero count sums GetNonzeroCount over the rate matrix only,
			// so the separate diagonal term is not included.
			if (CreateDenseMatrix)
				ProgressReporter.ReportMessage(ReportMessageLevel.Primary, "Dense generator matrix of size ({0:N0} X {0:N0}) created.", GeneratorMatrix.Rows);
			else
				ProgressReporter.ReportMessage(ReportMessageLevel.Primary, "Sparse generator matrix of size ({0:N0} X {0:N0}) created with {1:N0} nonzero elements.",
					GeneratorMatrix.Rows, Enumerable.Range(0, (int)GeneratorMatrix.Columns).Sum(ind => ((ISparseMatrix<double>)matrix).GetNonzeroCount(ind)));
		}
	}
}
