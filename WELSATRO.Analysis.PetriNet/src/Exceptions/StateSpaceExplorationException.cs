/*
 * An Exception subclass with no members of its own. Its constructors pass straight to the base,
 * and the protected serialization constructor lets the [Serializable] type be rebuilt when it is
 * deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace WELSATRO.Analysis.PetriNet.Exceptions
{
    [Serializable]
    public class StateSpaceExplorationException : Exception
    {
        public StateSpaceExplorationException()
        {
        }

        public StateSpaceExplorationException(string message) : base(message)
        {
        }

        public StateSpaceExplorationException(string message, Exception inner) : base(message, inner)
        {
        }

        protected StateSpaceExplorationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
