/*
 * Chooses how many leading Kronecker factors to materialise: 40% of the factor count, truncated,
 * but never less than one.
 */
using System;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;

namespace WELSATRO.Analysis.PetriNet.GeneratorComposer
{
	public class SimpleAunfMatrixSplitHeuristicAlgorithm<T> : AbstractAlgorithm, IAunfMatrixSplitHeuristicAlgorithm<T>
	{
		[InputAttribute]
		public IKroneckerMatrix<T> KroneckerMatrix { get; set; }

		[DependencyAttribute]
		public IBufferProvider BufferProvider { get; set; }

		[OutputAttribute]
		public int NumberOfSparseFactorsToExtract { get; private set; }

		protected override void DoExecute()
		{
			// For example, 7 factors give 2.8, which truncates to 2; 2 factors give 0.8, which
			// truncates to 0 and is raised to 1.
			NumberOfSparseFactorsToExtract = Math.Max(1, (int) (KroneckerMatrix.Factors.Count*0.4));
		}
	}
}
