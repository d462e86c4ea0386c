namespace WELSATRO.Analysis.PetriNet.StateSpace
{
    using System.Collections.Generic;

    /// <summary>
    ///     An iterator that objects over the elements of a <see cref="StateSpaceGraph"/>. 
    /// </summary>
    public class SimpleExplicitStateSpaceIterator : IExplicitStateSpaceIterator
    {
        private readonly StateSpaceGraph stateSpace;
        /// <summary>
        /// Always holds a single entry because a plain state space has one component; it mirrors
        /// currentState.
        /// </summary>
        private readonly long[] stateIndices;
        private long currentState = -1;

        /// <summary>
        ///     Initializes a new instance of the <see cref="SimpleExplicitStateSpaceIterator"/> class.
        /// </summary>
        /// <param name="stateSpace">
        ///     The state space to iterate over.
        /// </param>
        public SimpleExplicitStateSpaceIterator(StateSpaceGraph stateSpace)
        {
            this.stateSpace = stateSpace;
            this.stateIndices = new long[1];
        }

        /// <summary>
        /// Gets the indices of each component of the current state.
        /// </summary>
        public IReadOnlyList<long> StateIndices
        {
            get
            {
                return this.stateIndices;
            }
        }

        /// <summary>
        /// Gets the index of the current state.
        /// </summary>
        public long CurrentState
        {
            get
            {
                return this.currentState;
            }
        }

        /// <summary>
        /// Advancs the state of the iterator to the next state of the collection.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the enumerator was successfully advanced to the next element; 
        /// <see langword="false"/> if the enumerator has passed the end of the collection.
        /// </returns>
        public bool MoveNext()
        {
            bool isNextState = false;
            // Walks states 0 to NumberOfStates - 1 in index order; for an empty state space the
            // first call returns false.
            if (this.currentState < this.stateSpace.NumberOfStates - 1)
            {
                isNextState = true;
                this.currentState++;
                this.stateIndices[0] = this.currentState;
            }

            return isNextState;
        }

        /// <summary>
        /// Sets the iterator to its initial position, which is before the first element in the collection.
        /// </summary>
        public void Reset()
        {
            this.currentState = -1;
            // Keeps StateIndices in step with CurrentState, so both read -1 before the first
            // MoveNext.
            this.stateIndices[0] = this.currentState;
        }
    }
}
