/*
 * Common base for length mismatches; the block, operand and target variants all derive from it, so
 * one handler can catch every kind.
 */
using System;
using System.Runtime.Serialization;

namespace WELSATRO.Analysis.Common.Math.Exceptions
{
    [Serializable]
    public class LengthMismatchException : InvalidOperationException
    {
        public LengthMismatchException()
        {
        }

        public LengthMismatchException(string message) : base(message)
        {
        }

        public LengthMismatchException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public LengthMismatchException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
