namespace WELSATRO.Analysis.PetriNet.StateSpace
{
    using Common.PetriNet;
    using System.Collections.Generic;

    /// <summary>
    /// The incidence matrix of a Petri net. 
    /// </summary>
    /// <remarks>
    /// The index of the inner arrays represents the index of the places of the Petri net. The outer index of the 
    /// array represent indices of the transitions of the net.
    /// </remarks>
    public class IncidenceMatrix
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="IncidenceMatrix"/> class.
        /// </summary>
        /// <param name="placeCount">
        ///     The number of places in the net.
        /// </param>
        /// <param name="transitionCount">
        ///     The number of transitions in the net.
        /// </param>
        public IncidenceMatrix(int placeCount, int transitionCount)
        {
            // Outer index is the transition and inner index the place, all zero-filled; a zero
            // inhibitor weight means no inhibitor arc.
            this.InputWeights = new int[transitionCount][];
            this.OutputWeights = new int[transitionCount][];
            this.InhibitorWeights = new int[transitionCount][];

            for (int index = 0; index < transitionCount; index++)
            {
                this.InputWeights[index] = new int[placeCount];
                this.OutputWeights[index] = new int[placeCount];
                this.InhibitorWeights[index] = new int[placeCount];
            }
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="IncidenceMatrix"/> class.
        /// </summary>
        /// <param name="petriNet">
        ///     The Petri net.
        /// </param>
        public IncidenceMatrix(IPetriNet petriNet)
            : this(petriNet.Places.Count, petriNet.Transitions.Count)
        {
            IReadOnlyList<ITransition> transitions = petriNet.Transitions;
            IReadOnlyList<IPlace> places = petriNet.Places;

            int transitionCount = petriNet.Transitions.Count;
            int placeCount = petriNet.Places.Count;

            // Arcs refer to places by Id, so ids must be unique; a duplicate Add throws.
            IDictionary<string, int> placeIds = new Dictionary<string, int>(placeCount);
            for (int placeIndex = 0; placeIndex < placeCount; placeIndex++)
            {
                placeIds.Add(places[placeIndex].Id, placeIndex);
            }

            for (int transIndex = 0; transIndex < transitionCount; transIndex++)
            {
                ITransition transition = transitions[transIndex];
                foreach (ITpArc outArc in transition.OutgoingArcs)
                {
                    int placeIndex = placeIds[outArc.Target.Id];
                    // Parallel arcs between the same pair add their weights together.
                    this.OutputWeights[transIndex][placeIndex] += outArc.Weight;
                }

                foreach (IPtArc inArc in transition.IncomingArcs)
                {
                    int placeIndex = placeIds[inArc.Source.Id];
                    // An inhibitor arc consumes no tokens; it only blocks firing.
                    if (!inArc.IsInhibitor)
                    {
                        this.InputWeights[transIndex][placeIndex] += inArc.Weight;
                    }
                    else
                    {
                        this.InhibitorWeights[transIndex][placeIndex] += inArc.Weight;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the weights of the input arcs. 
        /// </summary>
        public int[][] InputWeights { get; private set; }

        /// <summary>
        /// Gets or sets the weights of the output arcs. 
        /// </summary>
        public int[][] OutputWeights { get; private set; }

        /// <summary>
        /// Gets or sets the weights of the inhibitor arcs. 
        /// </summary>
        public int[][] InhibitorWeights { get; private set; }
    }
}
