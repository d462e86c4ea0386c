using System;
using System.Collections.Generic;

using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.Common.Math.Matrix;

namespace WELSATRO.Analysis.PetriNet.GeneratorComposer
{
	/// <summary>
	/// A <see cref="ITransitionRateProvider{T} "/> implementation that returns the transitions as specified in the given <see cref="IPetriNet"/>.
	/// If a sensitivity variable is given, the transitions' sensitivity parameter rates based on that variable are returned instead.
	/// </summary>
	public sealed class TransitionRateProvider : BaseTransitionRateProvider<double>
	{
		/// <summary>
		/// Constructs a new instance of <see cref="TransitionRateProvider"/>.
		/// </summary>
		/// <param name="petriNet">The Petri net whose transition rates to use.</param>
		/// <param name="sensitivityVariable">The sensitivity variable to use.</param>
		public TransitionRateProvider(IPetriNet petriNet, string sensitivityVariable = null)
		{
			// Rates are stored both by position and by id, so both overloads of
			// IsTransitionRelevant can look them up directly.
			var nrTransitions = petriNet.Transitions.Count;
			this.NumberOfTransitions = nrTransitions;
			this.transitionRatesById = new Dictionary<string, double>(nrTransitions);
			this.transitionRatesByIndex = new double[nrTransitions];
			for (var i = 0; i < nrTransitions; i++)
			{
				var transition = petriNet.Transitions[i];
				// With a sensitivity variable, the stored rate is the derivative for that
				// variable, not the firing rate. A transition without an entry for the variable
				// makes the indexer fail.
				var rate = sensitivityVariable != null ? transition.SensitivityParameterRates[sensitivityVariable] : transition.RateOrWeight;
				this.transitionRatesByIndex[i] = rate;
				// A duplicate transition id makes Add throw, so ids must be unique across the net.
				this.transitionRatesById.Add(transition.Id, rate);
			}
		}

		/// <summary>
		/// Determines whether the transition with the given id is relevant for the generator matrix, i.e. if the rate is not zero.
		/// </summary>
		/// <param name="transitionId">The id of the transition to examine.</param>
		public override bool IsTransitionRelevant(string transitionId)
		{
			// Any magnitude above double.Epsilon counts as relevant, so only exact zeros are
			// excluded. A negative derivative is still relevant.
			return Math.Abs(this.transitionRatesById[transitionId]) > double.Epsilon;
		}

		/// <summary>
		/// Determines whether the transition with the given index is relevant for the generator matrix, i.e. if the rate is not zero.
		/// </summary>
		/// <param name="transitionIndex">The index of the transition to examine.</param>
		public override bool IsTransitionRelevant(int transitionIndex)
		{
			return Math.Abs(this.transitionRatesByIndex[transitionIndex]) > double.Epsilon;
		}
	}
}
