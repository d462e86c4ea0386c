/*
 * NotSupportedException subclass; SparseMatrix throws it from both GetPartial overloads. Its four
 * constructors mirror the base, including the serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace WELSATRO.Analysis.Common.Math.Exceptions
{
    [Serializable]
    public class PartialNotSupportedException : NotSupportedException
    {
        public PartialNotSupportedException()
        {
        }

        public PartialNotSupportedException(string message) : base(message)
        {
        }

        public PartialNotSupportedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public PartialNotSupportedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
