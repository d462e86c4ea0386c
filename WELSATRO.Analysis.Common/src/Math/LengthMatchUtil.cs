using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace WELSATRO.Analysis.Common.Math
{
    /// <summary>
    /// Contains high-performance bounds- and division-validation-checks on object-length-parameters.
    /// This class contains no input validation.
    /// </summary>
    [Pure]
    public static class LengthMatchUtil
    {
        /// <summary>
        /// Checks if the given index is in the range of the given length
        /// </summary>
        public static bool IsInIndexRange(long index, long length)
        {
            // Half-open range: an index equal to length is out of range, and a zero length accepts
            // no index.
            return index >= 0 && index < length;
        }

        /// <summary>
        /// Checks if the given selected size fits into the given maximum length
        /// </summary>
        public static bool IsInSizeRange(long selectedLength, long maxLength)
        {
            // Zero is not a valid size here; IsInSizeRangeOrZero accepts it.
            return selectedLength > 0 && selectedLength <= maxLength;
        }

        /// <summary>
        /// Checks if the selected size is in the range [0, maxLength]
        /// </summary>
        public static bool IsInSizeRangeOrZero(long selectedLength, long maxLength)
        {
            return selectedLength >= 0 && selectedLength <= maxLength;
        }

        /// <summary>
        /// Checks if the target block division matches the given base block division but allows a larger block at the end
        /// Returns true if all block lengths bLength match tBlength (excluding the last block)
        /// and the last block matches lLength &lt;= tLength.
        /// </summary>
        public static bool IsTargetBlockMatch(IReadOnlyList<long> baze, IReadOnlyList<long> target)
        {
            // baze must be non-empty and target at least as long. Example: baze [3, 2, 4] matches
            // target [3, 2, 6]; target entries past baze's length are never checked.
            for( int i = 0; i < baze.Count - 1; i++ )
            {
                if( baze[i] != target[i] )
                {
                    return false;
                }
            }

            return baze[baze.Count - 1] <= target[baze.Count - 1];
        }

        /// <summary>
        /// Checks if the block division is the same
        /// </summary>
        public static bool IsBlockMatch(IReadOnlyList<long> baze, IReadOnlyList<long> target)
        {
            // Only baze's indices are compared, so an empty baze matches anything and a longer
            // target can still match; a shorter target is indexed past its end unless a mismatch
            // is found first.
            return !baze.Where((t, i) => t != target[i]).Any();
        }

        /// <summary>
        /// Checks if the total size of length blocks is equal to the given length
        /// </summary>
        public static bool IsSizeSumEqual(IReadOnlyList<long> sizes, long length)
            => sizes.Sum() == length;

        /// <summary>
        /// Checks if the total size of length blocks is less or equal
        /// </summary>
        public static bool IsSizeSumLessOrEqual(IReadOnlyList<long> sizes, long length)
            => sizes.Sum() <= length;

        /// <summary>
        /// Checks if all sizes are positive
        /// </summary>
        public static bool ArePositiveSizes(IReadOnlyList<long> sizes)
            => sizes.All(size => size > 0);
    }
}
