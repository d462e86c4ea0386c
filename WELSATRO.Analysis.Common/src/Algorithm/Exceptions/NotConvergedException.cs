/*
 * Exception for a failed convergence that carries the iteration count, error estimate and
 * tolerance. Only the three-value constructor formats these into the message and stores them.
 * Every other constructor leaves the count at zero and both doubles at NaN.
 */
using System;
using System.Runtime.Serialization;

namespace WELSATRO.Analysis.Common.Algorithm.Exceptions {

    [Serializable]
    public class NotConvergedException : AlgorithmException {

        private readonly long iterationCount;

        public long IterationCount {
            get {
                return iterationCount;
            }
        }

        /// <summary>
        /// Stays NaN unless the three-value constructor ran; NaN never equals itself, so test it
        /// with double.IsNaN.
        /// </summary>
        private readonly double errorEstimate = Double.NaN;

        public double ErrorEstimate {
            get {
                return errorEstimate;
            }
        }

        private readonly double tolerance = Double.NaN;

        public double Tolerance {
            get {
                return tolerance;
            }
        }

        /// <summary>
        /// Chains to the message constructor first and only then sets the fields; e.g. iteration
        /// 120 ends up both in the message text and in IterationCount.
        /// </summary>
        public NotConvergedException(long iterationCount, double errorEstimate, double tolerance) : this(string.Format("The algorithm has failed to converge at iteration {0} with error estimate {1}. The required tolerance is {2}.", iterationCount, errorEstimate, tolerance)) {
            this.iterationCount = iterationCount;
            this.errorEstimate = errorEstimate;
            this.tolerance = tolerance;
        }

        public NotConvergedException() {
        }

        public NotConvergedException(string message) : base(message) {
        }

        public NotConvergedException(string message, Exception inner) : base(message, inner) {
        }

        protected NotConvergedException(SerializationInfo info, StreamingContext context)
            : base(info, context) {
        }
    }

}
