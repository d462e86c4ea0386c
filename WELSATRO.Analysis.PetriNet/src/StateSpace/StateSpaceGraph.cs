namespace WELSATRO.Analysis.PetriNet.StateSpace
{
    using System.Collections.Generic;

    /// <summary>
    /// A representation of the state space of a Petri net.
    /// </summary>
    public sealed class StateSpaceGraph
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="StateSpaceGraph"/> class.
        /// </summary>
        /// <param name="initialCapacity">
        ///     The initial capacity of states.
        /// </param>
        public StateSpaceGraph(int initialCapacity = 100)
        {
            // States are keyed by content hash; the count of entries is the state count.
            this.StatesByHash = new Dictionary<long, Marking>(initialCapacity);
        }

        /// <summary>
        /// Gets or sets the place indices this state space correspond to.
        /// </summary>
        /// <remarks>
        /// Will contain all place indices for the whole state space of the model.
        /// Will contain active indices for each component when doing partitioned state space exploration. 
        /// </remarks>
        public int[] PlaceIds { get; set; }

        /// <summary>
        /// Gets the number of states in this state space. 
        /// </summary>
        public long NumberOfStates
        {
            get
            {
                return this.StatesByHash.Count;
            }
        }

        /// <summary>
        /// Gets the states, accessed via their hash code.
        /// </summary>
        public Dictionary<long, Marking> StatesByHash { get; private set; }

        /// <summary>
        /// Gets the states, accessed via their index.
        /// </summary>
        public Marking[] StatesById { get; private set; }

        /// <summary>
        /// Gets or sets the initial state of the model. 
        /// </summary>
        public Marking InitialState { get; set; }

        /// <summary>
        /// Gets or sets the number of transitions of this state space. 
        /// </summary>
        public long NumberOfTransitions { get; set; }

        /// <summary>
        /// Fills the states with state ids in the order they were generated.
        /// </summary>
        public void FillStatesById()
        {
            // Requires every Index to be unique and in the range 0 to NumberOfStates - 1, or this
            // throws.
            this.StatesById = new Marking[this.NumberOfStates];
            foreach (var state in this.StatesByHash.Values)
            {
                this.StatesById[state.Index] = state;
            }
        }
    }
}
