/*
 * Base exception for algorithm errors. It has the usual four constructors, including the protected
 * serialization constructor that a [Serializable] exception needs in order to be rebuilt.
 */
using System;
using System.Runtime.Serialization;

namespace WELSATRO.Analysis.Common.Algorithm
{
    [Serializable]
    public class AlgorithmException : Exception
    {
        public AlgorithmException() { }
        public AlgorithmException(string message) : base(message) { }
        public AlgorithmException(string message, Exception inner) : base(message, inner) { }
        protected AlgorithmException(
            SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }

}
