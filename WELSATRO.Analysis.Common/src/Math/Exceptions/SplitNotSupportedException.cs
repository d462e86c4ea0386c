/*
 * NotSupportedException subclass; SparseMatrix throws it from Split and WeakSplit. Its
 * constructors mirror the base, including the serialization constructor.
 */
using System;
using System.Runtime.Serialization;

namespace WELSATRO.Analysis.Common.Math.Exceptions
{
    [Serializable]
    public class SplitNotSupportedException : NotSupportedException
    {
        public SplitNotSupportedException()
        {
        }

        public SplitNotSupportedException(string message) : base(message)
        {
        }

        public SplitNotSupportedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public SplitNotSupportedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
