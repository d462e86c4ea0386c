/*
 * Length mismatch for a target. Because it derives from LengthMismatchException, handlers for that
 * type or for InvalidOperationException catch it too.
 */
using System;
using System.Runtime.Serialization;

namespace WELSATRO.Analysis.Common.Math.Exceptions
{
    [Serializable]
    public class TargetLengthMismatchException : LengthMismatchException
    {
        public TargetLengthMismatchException()
        {
        }

        public TargetLengthMismatchException(string message) : base(message)
        {
        }

        public TargetLengthMismatchException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public TargetLengthMismatchException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
