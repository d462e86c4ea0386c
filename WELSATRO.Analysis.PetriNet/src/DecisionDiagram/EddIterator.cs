/*
 * Enumerates the paths of an edge-valued decision diagram from the root down to a non-zero
 * terminal, one variable assignment at a time, in ascending value order with the lowest level
 * varying fastest. DoStart descends to the first path. DoMoveNext climbs from level 0 to the first
 * level that still has a larger usable value and then descends again. The base class's guide stack
 * stays in step with the path: a value is pushed on the way down and popped on the way back.
 * CurrentValue always holds the sum of the edge labels along the current path.
 */
using WELSATRO.Analysis.PetriNet.StateSpace;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.EDD;
using ZetaModelChecker.DecisionDiagrams.MDD;

namespace WELSATRO.Analysis.PetriNet.DecisionDiagram
{
	class EddIterator : AbstracSymbolicStateSpaceIterator
	{
		private readonly EDDGraph eddGraph;
		private readonly DDNode<EDDEdge> root;
		/// <summary>
		/// Node visited at each level, indexed by level; the root sits at NumberOfVariables - 1.
		/// </summary>
		private readonly DDNode<EDDEdge>[] path;

		public EddIterator(EDDGraph eddGraph, DDNode<EDDEdge> root, ISymbolicStateSpaceIteratorGuide guide)
			: base(eddGraph.NumberOfVariables, guide)
		{
			this.eddGraph = eddGraph;
			this.root = root;
			this.path = new DDNode<EDDEdge>[eddGraph.NumberOfVariables];
		}

		private bool FollowLeftmostPath(int level, DDNode<EDDEdge> node)
		{
			// Level -1 lies past the last variable, so reaching it means a full path exists.
			if (level < 0)
				return true;
			var zeroTerminal = eddGraph.TerminalEddLevel.TerminalZero;
			this.path[level] = node;
			for (var variableValue = 0; variableValue <= node.CurrentMaximalKey; variableValue++)
			{
				if (!CanPush(variableValue))
					continue;
				var nextEdge = node[variableValue];
				var nextNode = nextEdge.Node;
				if (nextNode != null && !ReferenceEquals(nextNode, zeroTerminal))
				{
					PushGuide(variableValue);
					if (FollowLeftmostPath(level - 1, nextNode))
					{
						// Index and label are recorded only while a successful descent unwinds, so
						// lower levels are added before higher ones.
						this.indices[level] = variableValue;
						this.CurrentValue += nextEdge.Label;
						return true;
					}
					PopGuide();
				}
			}
			return false;
		}

		protected override bool DoStart()
		{
			return FollowLeftmostPath(this.eddGraph.NumberOfVariables - 1, this.root);
		}

		protected override bool DoMoveNext()
		{
			var nrVars = this.eddGraph.NumberOfVariables;
			var zeroTerminal = eddGraph.TerminalEddLevel.TerminalZero;
			for (int currentLevel = 0; currentLevel < nrVars; currentLevel++)
			{
				var node = this.path[currentLevel];
				int index = indices[currentLevel];
				// Undoes this level's push and label before trying a sibling, mirroring the order
				// used during descent; the stack is popped from level 0 upward.
				PopGuide();
				CurrentValue = CurrentValue - node[index].Label;

				for (var variableValue = index + 1; variableValue <= node.CurrentMaximalKey; variableValue++)
				{
					if (!CanPush(variableValue))
						continue;
					var nextEdge = node[variableValue];
					var nextNode = nextEdge.Node;
					if (nextNode != null && !ReferenceEquals(nextNode, zeroTerminal))
					{
						PushGuide(variableValue);
						// For example, with two variables and indices [2, 0], values 3 and above
						// of path[0] are tried first; only after that does root value 1 lead to a
						// fresh leftmost descent at level 0.
						if (FollowLeftmostPath(currentLevel - 1, nextNode))
						{
							this.indices[currentLevel] = variableValue;
							this.CurrentValue += nextEdge.Label;
							return true;
						}
						PopGuide();
					}
				}
			}
			return false;
		}
	}
}
