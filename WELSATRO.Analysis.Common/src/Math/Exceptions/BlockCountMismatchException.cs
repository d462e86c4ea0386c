/*
 * Length mismatch for block counts. Because it derives from LengthMismatchException, handlers for
 * that type or for InvalidOperationException catch it too.
 */
using System;
using System.Runtime.Serialization;

namespace WELSATRO.Analysis.Common.Math.Exceptions
{
    [Serializable]
    public class BlockCountMismatchException : LengthMismatchException
    {
        public BlockCountMismatchException()
        {
        }

        public BlockCountMismatchException(string message) : base(message)
        {
        }

        public BlockCountMismatchException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public BlockCountMismatchException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
