/*
 * A transition with its rate or weight both as a double and as an arbitrary-precision EFloat from
 * PeterO.Numbers. It also holds per-parameter sensitivity rates in both forms, a rate function
 * string, a priority, a firing semantic, a server cardinality and its arcs.
 */
using System.Collections.Generic;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.PetriNet {

    public interface ITransition : IElement {

        double RateOrWeight { get; }

        EFloat HighPrecisionRateOrWeight { get; }

        IReadOnlyDictionary<string, double> SensitivityParameterRates { get; }

        IReadOnlyDictionary<string, EFloat> HighPrecisionSensitivityParameterRates { get; }

        string RateFunction { get; }

        int Priority { get; }

        FiringSemantic FiringSemantic { get; }

        int ServerCardinality { get; }

        IReadOnlyList<IPtArc> IncomingArcs { get; }

        IReadOnlyList<ITpArc> OutgoingArcs { get; }

    }

}
