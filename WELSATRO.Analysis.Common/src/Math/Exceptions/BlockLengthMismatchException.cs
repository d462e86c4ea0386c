/*
 * Length mismatch for block lengths. Because it derives from LengthMismatchException, handlers for
 * that type or for InvalidOperationException catch it too.
 */
using System;
using System.Runtime.Serialization;

namespace WELSATRO.Analysis.Common.Math.Exceptions
{
    [Serializable]
    public class BlockLengthMismatchException : LengthMismatchException
    {
        public BlockLengthMismatchException()
        {
        }

        public BlockLengthMismatchException(string message) : base(message)
        {
        }

        public BlockLengthMismatchException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public BlockLengthMismatchException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
