/*
 * Rewrites matrices so that each Kronecker product is partly or fully materialised. The leading
 * factors, counted by the split heuristic, are multiplied out into an explicit sparse matrix, and
 * any remaining factors stay as a Kronecker product; the two parts are joined as an Aunf matrix.
 * Block and linear-combination matrices are walked recursively, and the Kronecker parts inside
 * them are replaced in place. A top-level Kronecker input is replaced, and the result becomes
 * OutputMatrix; any other matrix type is passed through unchanged. DoExecute hands BufferProvider
 * to the heuristic before any split is computed.
 */
using System.Linq;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;

namespace WELSATRO.Analysis.PetriNet.GeneratorComposer
{
	public class KroneckerToAunfMatrixConverterAlgorithm : AbstractAlgorithm
	{
		[DependencyAttribute]
		public IBufferProvider BufferProvider { get; set; }

		[DependencyAttribute]
		[ProvidedInputs("KroneckerMatrix", "BufferProvider")]
		public IAunfMatrixSplitHeuristicAlgorithm<double> SplitHeuristicAlgorithm { get; set; }

		[InputAttribute(MutableDataRequested = true)]
		public IMatrix<double> InputMatrix { get; set; }

		[OutputAttribute]
		[InPlace("InputMatrix")]
		public IMatrix<double> OutputMatrix { get; private set; }
		
		/// <summary>
		/// Runs the heuristic separately for each Kronecker matrix. The sparse part's size is the
		/// product of the extracted factors' sizes: with 3x3, 4x4 and 5x5 factors and one
		/// extracted, the sparse part is 3x3 and the remainder is a 20x20 Kronecker product.
		/// </summary>
		private IMatrix<double> HandleKroneckerMatrix(IKroneckerMatrix<double> matrix)
		{
			SplitHeuristicAlgorithm.KroneckerMatrix = matrix;
			SplitHeuristicAlgorithm.Execute();

			var numberOfSparseFactorsToExtract = SplitHeuristicAlgorithm.NumberOfSparseFactorsToExtract;
			// The dimensions are accumulated in long, because products of factor sizes can exceed
			// the int range.
			long sparseMatrixRows = 1;
			long sparseMatrixColumns = 1;

			for (var i = 0; i < numberOfSparseFactorsToExtract; i++)
			{
				var factor = matrix.Factors[i];
				sparseMatrixRows *= factor.Rows;
				sparseMatrixColumns *= factor.Columns;
			}

			var sparseMatrix = BufferProvider.GetSparseMatrix<double>(sparseMatrixRows, sparseMatrixColumns);

			// When every factor is extracted, the whole matrix is written explicitly and returned
			// as a plain sparse matrix, with no Aunf wrapper.
			if (numberOfSparseFactorsToExtract != matrix.Factors.Count)
			{
				var remainingMatrix = Matrices.KroneckerProduct(matrix.Factors.Skip(numberOfSparseFactorsToExtract));

				var factorsToSparse = Matrices.KroneckerProduct(matrix.Factors.Take(numberOfSparseFactorsToExtract));

				factorsToSparse.ToExplicit(sparseMatrix);

				return Matrices.AunfMatrix(sparseMatrix, remainingMatrix);
			}

			matrix.ToExplicit(sparseMatrix);

			return sparseMatrix;
		}

		/// <summary>
		/// Kronecker blocks are swapped via SetBlock. Nested block and linear-combination blocks
		/// are changed in place by recursion, so they need no SetBlock. Blocks of any other type
		/// are left untouched.
		/// </summary>
		private void HandleBlockMatrix(IBlockMatrix<double> matrix)
		{
			var rowsCount = matrix.RowBlockLengths.Count;
			var columnsCount = matrix.ColumnBlockLengths.Count;

			for (var rowIndex = 0; rowIndex < rowsCount; rowIndex++)
			{
				for (var columnIndex = 0; columnIndex < columnsCount; columnIndex++)
				{
					CancellationToken.ThrowIfCancellationRequested();
					var block = matrix.GetBlock(rowIndex, columnIndex);
					if (block is IKroneckerMatrix<double>)
					{
						matrix.SetBlock(rowIndex, columnIndex, HandleKroneckerMatrix((IKroneckerMatrix<double>)block));
					}
					else if (block is IBlockMatrix<double>)
					{
						HandleBlockMatrix((IBlockMatrix<double>)block);
					}else if (block is ILinearCombinationMatrix<double>)
					{
						HandleLinearCombinationMatrix((ILinearCombinationMatrix<double>)block);
					}
				}
			}
		}

		private void HandleLinearCombinationMatrix(ILinearCombinationMatrix<double> matrix)
		{
			for (var termIndex = 0; termIndex < matrix.Terms.Count; termIndex++)
			{
				CancellationToken.ThrowIfCancellationRequested();
				var term = matrix.Terms[termIndex];
				if (term.Matrix is IKroneckerMatrix<double>)
				{
					// The replacement term keeps the original term's weight.
					matrix.Terms[termIndex] = HandleKroneckerMatrix((IKroneckerMatrix<double>)term.Matrix).WithWeight(term.Weight);
				}
				else if (term.Matrix is IBlockMatrix<double>)
				{
					HandleBlockMatrix((IBlockMatrix<double>)term.Matrix);
				}
				else if (term.Matrix is ILinearCombinationMatrix<double>)
				{
					HandleLinearCombinationMatrix((ILinearCombinationMatrix<double>)term.Matrix);
				}
			}
		}

		protected override void DoExecute()
		{
			SplitHeuristicAlgorithm.BufferProvider = BufferProvider;
			// Defaults the output to the input object, so block and linear-combination inputs,
			// which are edited in place, are returned as the same matrix.
			OutputMatrix = InputMatrix;

			if (InputMatrix is IKroneckerMatrix<double>)
			{
				OutputMatrix = HandleKroneckerMatrix((IKroneckerMatrix<double>)InputMatrix);
			}
			else if (InputMatrix is IBlockMatrix<double>)
			{
				HandleBlockMatrix((IBlockMatrix<double>)InputMatrix);
			}
			else if (InputMatrix is ILinearCombinationMatrix<double>)
			{
				HandleLinearCombinationMatrix((ILinearCombinationMatrix<double>)InputMatrix);
			}
		}
	}
}
