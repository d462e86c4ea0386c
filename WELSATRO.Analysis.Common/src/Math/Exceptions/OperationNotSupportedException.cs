/*
 * NotSupportedException subclass; SparseMatrix throws it from AddValueToElement. Its four
 * constructors mirror the base, including the serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace WELSATRO.Analysis.Common.Math.Exceptions
{
    [Serializable]
    public class OperationNotSupportedException : NotSupportedException
    {
        public OperationNotSupportedException()
        {
        }

        public OperationNotSupportedException(string message) : base(message)
        {
        }

        public OperationNotSupportedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public OperationNotSupportedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
