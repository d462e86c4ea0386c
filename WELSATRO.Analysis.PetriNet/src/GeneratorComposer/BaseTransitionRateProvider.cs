/*
 * Abstract rate table that subclasses fill. Rates are stored twice, by index in an array and by ID
 * in a dictionary, and every accessor reads straight from them. A subclass must therefore keep
 * both stores and NumberOfTransitions consistent.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.PetriNet.GeneratorComposer
{
    public abstract class BaseTransitionRateProvider : ITransitionRateProvider
    {
        protected double[] transitionRatesByIndex;
        protected Dictionary<string, double> transitionRatesById;

        public int NumberOfTransitions { get; protected set; }

        public double this[string transitionId]
        {
            get { return transitionRatesById[transitionId]; }
        }

        public double this[int transitionIndex]
        {
            get { return transitionRatesByIndex[transitionIndex]; }
        }

        public bool IsTransitionRelevant(string transitionId)
        {
            // Comparing with double.Epsilon treats any nonzero rate as relevant; 0, -0 and NaN are
            // not.
            return System.Math.Abs(transitionRatesById[transitionId]) > double.Epsilon;
        }

        public bool IsTransitionRelevant(int transitionIndex)
        {
            return System.Math.Abs(transitionRatesByIndex[transitionIndex]) > double.Epsilon;
        }
    }
}
