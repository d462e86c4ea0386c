/*
 * Derives from ArgumentException, so code catching argument errors catches it too. Its
 * constructors mirror the base, including the serialization one.
 */
using System;
using System.Runtime.Serialization;

namespace WELSATRO.Analysis.Common.Math.Exceptions
{
    [Serializable]
    public class InvalidParametersException : ArgumentException
    {
        public InvalidParametersException() { }
        public InvalidParametersException(string message) : base(message) { }
        public InvalidParametersException(string message, Exception innerException) : base(message, innerException) { }
        public InvalidParametersException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
