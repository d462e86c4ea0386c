/*
 * Describes one axis of a parameter grid: NumberOfMeasurePoints evenly spaced values from From to
 * To under a name. The interval workflows compute point k as Math.Min(From + k * StepSize, To).
 * For 3 points from 2 to 4, that gives 2, 3 and 4. Equality compares the name, both bounds within
 * 1E-10 and the point count, while the hash uses the name only.
 */
using System;
using System.Globalization;

namespace WELSATRO.Analysis.SimpleWorkflowRunner.VariableIntervals {
    public sealed class Interval {
        public Interval(String name, double from, double to, long numberOfMeasurePoints) {
            Name = name;
            From = from;
            To = to;
            NumberOfMeasurePoints = numberOfMeasurePoints;
        }

        public String Name { get; }
        public double From { get; }
        public double To { get; }

        /// <summary>
        /// With NumberOfMeasurePoints 1 there are zero subintervals and the step is 0, so the one
        /// point is From; with 5 points from 0 to 1 the step is 0.25.
        /// </summary>
        public double StepSize => NumberOfSubintervals == 0 ? 0 : IntervalSize / NumberOfSubintervals;
        public double IntervalSize => To - From;
        public long NumberOfSubintervals => NumberOfMeasurePoints - 1;
        public long NumberOfMeasurePoints { get; }

        /// <summary>
        /// The bounds are compared with an absolute tolerance of 1E-10 rather than exactly, so
        /// values that differ only by rounding still match.
        /// </summary>
        private Boolean Equals(Interval other) {
            return String.Equals(Name, other.Name)
                   && Math.Abs(From - other.From) < 1E-10
                   && Math.Abs(To - other.To) < 1E-10
                   && NumberOfMeasurePoints == other.NumberOfMeasurePoints;
        }

        public override Boolean Equals(Object obj) {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj is Interval && Equals((Interval) obj);
        }

        /// <summary>
        /// Hashing on Name alone agrees with Equals, since equal intervals always share a name;
        /// intervals that differ only in bounds or points share a bucket.
        /// </summary>
        public override Int32 GetHashCode() {
            return Name.GetHashCode();
        }

        /// <summary>
        /// The invariant culture keeps a dot as the decimal separator on every locale. Five points
        /// on p from 0 to 1 print as "p [0-1],size: 1, total points: 5".
        /// </summary>
        public override String ToString() {
            return $"{Name} [{From.ToString(CultureInfo.InvariantCulture)}-{To.ToString(CultureInfo.InvariantCulture)}]," + 
                $"size: {IntervalSize.ToString(CultureInfo.InvariantCulture)}, total points: {NumberOfMeasurePoints}";
        }
    }
}
