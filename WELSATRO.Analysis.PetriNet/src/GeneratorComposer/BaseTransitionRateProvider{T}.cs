/*
 * Keeps transition rates in two stores, one keyed by transition id and one by position, which
 * subclasses fill and keep in step; subclasses also decide which transitions are relevant.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.PetriNet.GeneratorComposer
{

	public abstract class BaseTransitionRateProvider<T> : ITransitionRateProvider<T>
	{
		
		protected T[] transitionRatesByIndex;
		protected Dictionary<string, T> transitionRatesById;
		public int NumberOfTransitions { get; protected set; }

		public T this[string transitionId]
		{
			// The dictionary indexer throws KeyNotFoundException for an unknown id.
			get { return transitionRatesById[transitionId]; }
		}

		public T this[int transitionIndex]
		{
			get { return transitionRatesByIndex[transitionIndex]; }
		}

		public abstract bool IsTransitionRelevant(string transitionId);

		public abstract bool IsTransitionRelevant(int transitionIndex);
	}
}
