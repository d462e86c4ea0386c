/*
 * Finds the uniformization rate of a generator matrix, which is the largest magnitude among its
 * diagonal entries, with one overload for double and one for EFloat. Both throw ArgumentException
 * when a diagonal entry is positive or when every diagonal entry is zero.
 */
using System;
using WELSATRO.Analysis.Common.Math.Matrix;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Markovian {
    internal static class MarkovianUtil {
        /// <summary>
        /// Scans Rows diagonal entries, so the matrix is taken as square. For example, diagonal
        /// (-2, -5, 0) returns 5, and a matrix with no rows throws because max stays zero.
        /// </summary>
        internal static double CalculateAlpha(IMatrix<double> matrix) {
            var max = 0.0;
            for (long i = 0; i < matrix.Rows; i++) {
                var value = matrix[i, i];
                if (value > 0) {
                    throw new ArgumentException("The diagonal must be nonpositive");
                }

                value = -value;
                if (value > max) {
                    max = value;
                }
            }

            if (max <= 0) {
                throw new ArgumentException("The diagonal must not be zero");
            }

            return max;
        }

        /// <summary>
        /// This is the same scan in EFloat, where the context applies only to the negation.
        /// </summary>
        internal static EFloat CalculateAlpha(IMatrix<EFloat> matrix, EContext context) {
            var max = EFloat.Zero;
            for (long i = 0; i < matrix.Rows; i++) {
                var value = matrix[i, i];
                if (value.CompareTo(EFloat.Zero) > 0) {
                    throw new ArgumentException("The diagonal must be nonpositive");
                }

                value = value.Negate(context);
                if (value.CompareTo(max) > 0) {
                    max = value;
                }
            }

            if (max.CompareTo(EFloat.Zero) <= 0) {
                throw new ArgumentException("The diagonal must not be zero");
            }

            return max;
        }
    }
}
