namespace WELSATRO.Analysis.PetriNet.StateSpace
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A running marking of the Petri net. 
    /// </summary>
    /// <remarks>
    /// This class defines an token assignment in a model, and also contains the transitions going from this 
    /// assignment to new assignments. The state space explored may therefore be a partial state space if 
    /// all combinations of transitions of the model has not been created. 
    /// </remarks>
    public sealed class Marking
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="Marking"/> class.
        /// </summary>
        /// <param name="tokens">
        ///     The tokens that define this marking.
        /// </param>
        public Marking(int[] tokens)
        {
            this.ReachableMarkings = new System.Collections.Generic.SortedList<int, Marking>();
            // The token array is cloned so that callers can reuse their buffer.
            this.State = (int[])tokens.Clone();
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="Marking"/> class.
        /// </summary>
        /// <param name="places">
        ///     The number of places required to define tokens for this marking.
        /// </param>
        public Marking(int places)
        {
            this.ReachableMarkings = new System.Collections.Generic.SortedList<int, Marking>();
            this.State = new int[places];
        }

        /// <summary>
        /// Gets or sets the running number of this marking. 
        /// </summary>
        /// <remarks>
        /// When state-space exploration is breadth-first, the index will represent the order the states were created. 
        /// </remarks>
        public long Index { get; set; }

        /// <summary>
        /// Gets the tokens defining this marking by the index of the place (0, 1, ..., n-1).
        /// </summary>
        public int[] State { get; private set; }

        /// <summary>
        /// Gets a reference to the nullable resulting reachable marking, mapped by the id of the transition. 
        /// </summary>
        public IDictionary<int, Marking> ReachableMarkings { get; private set; }

        /// <summary>
        /// Trims the excess of space for the reachable marking, since the indices will not be altered. 
        /// </summary>
        public void TrimExcess()
        {
            ((SortedList<int, Marking>)this.ReachableMarkings).TrimExcess();
        }

        /// <summary>
        /// Determines whether the specified <see cref="Object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="Object" /> to compare with this instance.</param>
        /// <returns><c>true</c> if equal; otherwise <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var otherMarking = obj as Marking;
            if (otherMarking == null)
            {
                return false;
            }

            // Compares only up to this marking's length; a longer other marking with an equal
            // prefix counts as equal, and a shorter one throws.
            int upper = this.State.GetLength(0);
            for (int i = 0; i < upper; i++)
            {
                if (this.State[i] != otherMarking.State[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the hash code for the marking instance.
        /// </summary>
        public override int GetHashCode()
        {
            // Truncates the 64-bit hash; state lookups use GetLongHashCode instead.
            return (int)ArrayUtils.CreateHash(this.State);
        }

        /// <summary>
        /// Gets the long hash code for the marking instance.
        /// </summary>
        /// <returns>
        /// Hash value of the object.
        /// </returns>
        public long GetLongHashCode()
        {
            return ArrayUtils.CreateHash(this.State);
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance in format M{index}\n(a,b,...).
        /// </summary>
        public override string ToString()
        {
            return "M" + this.Index + "\n(" + string.Join(",", this.State) + ")";
        }
    }
}
