/*
 * Exposes the explicit state space graphs of several components as local state transitions, with
 * forward lookups only: GetTargetState follows a transition from a local state, while the source,
 * local and synchronizing transition queries throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;

namespace WELSATRO.Analysis.PetriNet.StateSpace
{
	public class ExplicitLocalStateTransitions : IIndependentLocalStateTransitions
	{
		private readonly StateSpaceGraph[] stateSpaceGraphs;

		public ExplicitLocalStateTransitions(StateSpaceGraph[] stateSpaceGraphs)
		{
			this.stateSpaceGraphs = stateSpaceGraphs;

			// The count is the sum over all graphs, narrowed to int; each graph's states are
			// indexed by id here because GetTargetState reads StatesById.
			TransitionCount = (int)stateSpaceGraphs.Sum(ss => ss.NumberOfTransitions);
			foreach (var ss in stateSpaceGraphs)
				if (ss.StatesById == null)
					ss.FillStatesById();
		}

		public int ComponentCount => stateSpaceGraphs.GetLength(0);

		public int TransitionCount { get; private set; }

		public int GetSourceState(int component, int transition, int targetLocalState)
		{
			throw new NotSupportedException();
		}

		public int GetTargetState(int component, int transition, int sourceLocalState)
		{
			// A transition missing from the state's reachable markings is not enabled in that
			// state, and the method returns -1.
			if (stateSpaceGraphs[component].StatesById[sourceLocalState].ReachableMarkings.TryGetValue(transition, out var marking))
				return (int) marking.Index;

			return -1;
		}

		public IEnumerable<int> GetLocalTransitions(int component)
		{
			throw new NotSupportedException();
		}

		public IEnumerable<int> GetSynchronizingTransitions(int component)
		{
			throw new NotSupportedException();
		}

		public IEnumerable<int> GetAllSynchronizingTransitions()
		{
			throw new NotSupportedException();
		}
	}
}
