/*
 * In-memory Petri net model. PetriNetImpl owns lists of places, transitions and arcs, and its
 * Create methods build each element, link it and record it. An arc is added to both endpoints'
 * lists and to the net's arc list. So a place's outgoing arcs and a transition's incoming arcs
 * hold the same place-to-transition objects, and the same goes for transition-to-place arcs. The
 * read-only properties return the same collections, not copies.
 */
using System;
using System.Collections.Generic;

namespace WELSATRO.Analysis.Common.PetriNet
{
    public class PetriNetImpl : IPetriNet
    {
        public PetriNetImpl()
        {
            PlaceList = new List<IPlace>();
            TransitionList = new List<ITransition>();
            ArcList = new List<IArc>();
        }

        public List<IPlace> PlaceList { get; private set; }

        public List<ITransition> TransitionList { get; private set; }

        public List<IArc> ArcList { get; private set; }

        public IReadOnlyList<IPlace> Places { get { return PlaceList; } }

        public IReadOnlyList<ITransition> Transitions { get { return TransitionList; } }

        public IReadOnlyList<IArc> Arcs { get { return ArcList; } }

        /// <summary>
        /// The place is only appended, so duplicate ids are not detected. The marking becomes its
        /// initial token count, defaulting to 0.
        /// </summary>
        public Place CreatePlace(string id, string name, int marking = 0)
        {
            Place place = new Place
                              {
                                  Id = id,
                                  Name = name,
                                  InitialMarking = marking
                              };

            PlaceList.Add(place);

            return place;
        }

        /// <summary>
        /// Only the double rate is set here. HighPrecisionRateOrWeight, Priority and RateFunction
        /// keep their defaults, and the sensitivity dictionaries start empty.
        /// </summary>
        public Transition CreateTransition(string id, string name, double rate = 1.0d, FiringSemantic firing = FiringSemantic.FiniteServer, int cardinality = 1)
        {
            Transition transition = new Transition
                                        {
                                            Id = id,
                                            Name = name,
                                            RateOrWeight = rate,
                                            FiringSemantic = firing,
                                            ServerCardinality = cardinality
                                        };

            TransitionList.Add(transition);

            return transition;
        }

        public PtArc CreatePtArc(Place place, Transition transition, int weight = 1, bool isInhibitor = false)
        {
            // The id joins place id and transition id with "_", so place "p1" and transition "t2"
            // give "p1_t2", and two arcs between the same pair share an id.
            PtArc arc = new PtArc
                            {
                                Id = String.Format("{0}_{1}", place.Id, transition.Id),
                                Source = place,
                                Target = transition,
                                Weight = weight,
                                IsInhibitor = isInhibitor
                            };

            // Linked on both ends: it becomes an outgoing arc of the place and an incoming arc of
            // the transition.
            place.PtArcs.Add(arc);
            transition.PtArcs.Add(arc);

            ArcList.Add(arc);

            return arc;
        }

        public TpArc CreateTpArc(Transition transition, Place place, int weight = 1)
        {
            TpArc arc = new TpArc
                            {
                                Id = String.Format("{0}_{1}", transition.Id, place.Id),
                                Source = transition,
                                Target = place,
                                Weight = weight
                            };

            // It becomes an incoming arc of the place and an outgoing arc of the transition.
            place.TpArcs.Add(arc);
            transition.TpArcs.Add(arc);

            ArcList.Add(arc);

            return arc;
        }
    }

    /// <summary>
    /// Stores incoming transition-to-place arcs in TpArcs and outgoing place-to-transition arcs in
    /// PtArcs.
    /// </summary>
    public class Place : IPlace
    {
        public Place()
        {
            TpArcs = new List<ITpArc>();
            PtArcs = new List<IPtArc>();
        }

        public List<ITpArc> TpArcs { get; private set; }

        public List<IPtArc> PtArcs { get; private set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public int InitialMarking { get; set; }

        public IReadOnlyList<ITpArc> IncomingArcs { get { return TpArcs; } }

        public IReadOnlyList<IPtArc> OutgoingArcs { get { return PtArcs; } }

        public override string ToString()
        {
            // Shows the id with the initial marking, such as "p1 (3)".
            return String.Format("{0} ({1})", Id, InitialMarking);
        }
    }

    /// <summary>
    /// Place-to-transition arc. IsInhibitor marks an inhibitor arc.
    /// </summary>
    public class PtArc : IPtArc
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public int Weight { get; set; }

        public bool IsInhibitor { get; set; }

        public IPlace Source { get; set; }

        public ITransition Target { get; set; }

        public override string ToString()
        {
            // An inhibitor arc of weight 2 prints as "p1_t2 (!2)[p1 --> t2]". Source and Target
            // must be set first.
            return String.Format("{0} ({1}{2})[{3} --> {4}]", Id, IsInhibitor ? "!" : "", Weight, Source.Id, Target.Id);
        }
    }

    /// <summary>
    /// Transition-to-place arc, with no inhibitor flag.
    /// </summary>
    public class TpArc : ITpArc
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public int Weight { get; set; }

        public ITransition Source { get; set; }

        public IPlace Target { get; set; }

        public override string ToString()
        {
            // Prints like "t2_p1 (1)[t2 --> p1]", and needs Source and Target to be set.
            return String.Format("{0} ({1})[{2} --> {3}]", Id, Weight, Source.Id, Target.Id);
        }
    }

    /// <summary>
    /// Holds double and EFloat versions of the rate and of the per-parameter sensitivity rates.
    /// Each version is stored on its own, and nothing here keeps the two in sync.
    /// </summary>
    public class Transition : ITransition
    {
        public Transition()
        {
            PtArcs = new List<IPtArc>();
            TpArcs = new List<ITpArc>();

            MutableSensitivityParameterRates = new Dictionary<string, double>();
            HighPrecisionMutableSensitivityParameterRates = new Dictionary<string, PeterO.Numbers.EFloat>();
        }

        public List<IPtArc> PtArcs { get; private set; }

        public List<ITpArc> TpArcs { get; private set; }

        public Dictionary<String, double> MutableSensitivityParameterRates { get; set; }

        public Dictionary<String, PeterO.Numbers.EFloat> HighPrecisionMutableSensitivityParameterRates
        {
            get;
            set;
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public double RateOrWeight { get; set; }

        public PeterO.Numbers.EFloat HighPrecisionRateOrWeight
        {
            get;
            set;
        }

        /// <summary>
        /// A read-only view of the same dictionary, so entries added through
        /// MutableSensitivityParameterRates appear here. Assigning a new dictionary changes what
        /// this returns.
        /// </summary>
        public IReadOnlyDictionary<String, double> SensitivityParameterRates { get { return MutableSensitivityParameterRates; } }

        public IReadOnlyDictionary<String, PeterO.Numbers.EFloat> HighPrecisionSensitivityParameterRates
        {
            get { return HighPrecisionMutableSensitivityParameterRates; }
        }

        public string RateFunction { get; set; }

        public int Priority { get; set; }

        public FiringSemantic FiringSemantic { get; set; }

        public int ServerCardinality { get; set; }

        /// <summary>
        /// Mirrors Place: a transition's incoming arcs are place-to-transition arcs, and its
        /// outgoing arcs are transition-to-place arcs.
        /// </summary>
        public IReadOnlyList<IPtArc> IncomingArcs { get { return PtArcs; } }

        public IReadOnlyList<ITpArc> OutgoingArcs { get { return TpArcs; } }

        public override string ToString()
        {
            return String.Format("{0} ({1})", Id, RateOrWeight);
        }
    }
}
