/*
 * Wraps a decision-diagram root together with its graph and a precomputed state count, and hands
 * out iterators over it.
 */
using ZetaModelChecker.DecisionDiagrams.EDD;
using ZetaModelChecker.DecisionDiagrams.DD;
using WELSATRO.Analysis.PetriNet.StateSpace;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;

namespace WELSATRO.Analysis.PetriNet.DecisionDiagram
{
	public class EddSymbolicStateSpace : ISymbolicStateSpace
	{
		private readonly EDDGraph eddGraph;
		private readonly DDNode<EDDEdge> root;
		/// <summary>
		/// Returned by Size as passed in; it is not recomputed from the diagram.
		/// </summary>
		private readonly long size;

		public EDDGraph Graph
		{
			get { return this.eddGraph; }
		}

		public DDNode<EDDEdge> Root
		{
			get { return this.root; }
		}

		public EddSymbolicStateSpace(EDDGraph eddGraph, DDNode<EDDEdge> root, long size)
		{
			this.eddGraph = eddGraph;
			this.root = root;
			this.size = size;
		}

		public int VariableCount
		{
			get { return this.eddGraph.NumberOfVariables; }
		}

		public long Size
		{
			get
			{
				return this.size;
			}
		}

		public ISymbolicStateSpaceIterator CreateIterator(ISymbolicStateSpaceIteratorGuide guide)
		{
			// Each call builds a fresh iterator over the same graph and root, with its own path
			// state.
			return new EddIterator(this.eddGraph, this.root, guide);
		}
	}
}
