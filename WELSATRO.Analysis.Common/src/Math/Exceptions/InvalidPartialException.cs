/*
 * InvalidOperationException subclass for invalid partials. Its four constructors mirror the base,
 * including the serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace WELSATRO.Analysis.Common.Math.Exceptions
{
    [Serializable]
    public class InvalidPartialException : InvalidOperationException
    {
        public InvalidPartialException()
        {
        }

        public InvalidPartialException(string message) : base(message)
        {
        }

        public InvalidPartialException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public InvalidPartialException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
