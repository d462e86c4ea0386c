/*
 * Reads token counts for one component from an explicit state space graph, indexing the graph's
 * states by id when needed and mapping each global place id to its position in every state's
 * vector.
 */
using System.Collections.Generic;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;

namespace WELSATRO.Analysis.PetriNet.StateSpace
{
	public class ExplicitLocalMarking : ILocalMarking
	{
		private readonly StateSpaceGraph graph;
		private readonly Dictionary<int, int> globalPlaceIdToLocal;

		public ExplicitLocalMarking(StateSpaceGraph graph)
		{
			this.graph = graph;
			if (graph.StatesById == null)
			{
				graph.FillStatesById();
			}

			globalPlaceIdToLocal = new Dictionary<int, int>(graph.PlaceIds.GetLength(0));
			for (var i = 0; i < graph.PlaceIds.GetLength(0); ++i)
				globalPlaceIdToLocal.Add(graph.PlaceIds[i], i);
		}

		public int GetMarking(int localState, int placeId)
		{
			// For PlaceIds [4, 7], GetMarking(s, 7) reads State[1]; a place id not in PlaceIds
			// throws KeyNotFoundException.
			return graph.StatesById[localState].State[globalPlaceIdToLocal[placeId]];
		}

		public IReadOnlyList<int> Places => graph.PlaceIds;
	}
}
