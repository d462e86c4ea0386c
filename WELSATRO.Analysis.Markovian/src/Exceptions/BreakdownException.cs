/*
 * Exception for an algorithm breakdown, which can record the iteration at which it happened; it
 * also keeps the standard exception constructors, including the serialization one.
 */
using System;
using System.Runtime.Serialization;
using WELSATRO.Analysis.Common.Algorithm;

namespace WELSATRO.Analysis.Markovian.Exceptions
{
    [Serializable]
    public class BreakdownException : AlgorithmException
    {
        private readonly long iterationCount;

        public long IterationCount
        {
            get { return iterationCount; }
        }

        /// <summary>
        /// Produces a message such as "breakdown at iteration 12" and stores the count. Only the
        /// two constructors that take a count set IterationCount.
        /// </summary>
        public BreakdownException(long iterationCount) :
            this(string.Format("breakdown at iteration {0}", iterationCount))
        {
            this.iterationCount = iterationCount;
        }

        public BreakdownException(string message, long iterationCount) :
            this(string.Format("breakdown at iteration {0}: {1}", iterationCount, message))
        {
            this.iterationCount = iterationCount;
        }

        /// <summary>
        /// The constructors from here on leave IterationCount at its default of 0.
        /// </summary>
        public BreakdownException() :
            base()
        {
        }

        public BreakdownException(string message) :
            base(message)
        {
        }

        public BreakdownException(string message, Exception inner) :
            base(message, inner)
        {
        }

        protected BreakdownException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }
}
