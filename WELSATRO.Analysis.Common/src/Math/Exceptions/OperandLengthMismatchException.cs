/*
 * Length mismatch between operands. Because it derives from LengthMismatchException, handlers for
 * that type or for InvalidOperationException catch it too.
 */
using System;
using System.Runtime.Serialization;

namespace WELSATRO.Analysis.Common.Math.Exceptions
{
    [Serializable]
    public class OperandLengthMismatchException : LengthMismatchException
    {
        public OperandLengthMismatchException()
        {
        }

        public OperandLengthMismatchException(string message) : base(message)
        {
        }

        public OperandLengthMismatchException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public OperandLengthMismatchException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
