using System;
using System.Linq;
using System.Runtime.CompilerServices;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Matrix;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math
{
    internal static class MathUtil
    {
        // The kahan summation algorithm is a summation algorithm that reduces
        // the numerical error on floating point summations.
        // http://en.wikipedia.org/wiki/Kahan_summation_algorithm
        internal static void KahanSum(double value, ref double accum, ref double c)
        {
            // c holds the low-order part lost by the previous addition, and subtracting it feeds
            // that part back in. Example: accum 1e16 plus value 1 leaves t at 1e16 and c at -1, so
            // a next value of 1 becomes y = 2 and t = 1e16 + 2.
            double y = value - c;
            double t = accum + y;
            // Keep this grouping as written; simplifying (t - accum) - y algebraically gives zero
            // and removes the compensation.
            c = (t - accum) - y;
            accum = t;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void KahanSum(EFloat value, EContext context, ref EFloat accum, ref EFloat c)
        {
            // Each step is rounded to the given context.
            EFloat y = value.Subtract(c, context);
            EFloat t = accum.Add(y, context);
            c = t.Subtract(accum, context).Subtract(y, context);
            accum = t;
        }

        // Computes the prefix sum of the given array
        internal static long[] PrefixSum(this long[] values)
        {
            // Inclusive prefix sum: [3, 2, 4] gives [3, 5, 9], the exclusive end of each block. An
            // empty input gives an empty array.
            var prefix = new long[values.Length];

            long sum = 0;
            for( int i = 0; i < values.Length; i++ )
            {
                sum = sum + values[i];
                prefix[i] = sum;
            }

            return prefix;
        }

        /// <summary>
        /// blockAfterLastIndices must be ascending; equal entries from zero-length blocks leave the
        /// chosen block undefined. An index at or past the last entry returns the array length as
        /// the block.
        /// </summary>
        internal static int BlockIndexBinarySearch(long index, long[] blockAfterLastIndices, out long relativeIndex)
        {
            // Do a binary search on the prefix sum to find the block and relative index
            int blockIndex = Array.BinarySearch(blockAfterLastIndices, index);
            // With ends [3, 5, 9], a miss (index 4) yields insertion point 1 as the block; an
            // exact hit (index 5) is the first element of the next block, hence the increment to
            // 2.
            if( blockIndex < 0 )
            {
                blockIndex = ~blockIndex;
            }
            else
            {
                blockIndex++;
            }

            // If the index is in the first block, we don't need to compute the relative index
            if( blockIndex == 0 )
            {
                relativeIndex = index;
            }
            else
            {
                relativeIndex = index - blockAfterLastIndices[blockIndex - 1];
            }

            // Return the computed block index
            return blockIndex;
        }

        /// <summary>
        /// Walks block lengths in order; zero-length blocks are skipped naturally, and an index at
        /// or past the total throws.
        /// </summary>
        internal static int BlockIndexLinearSearch(long index, System.Collections.Generic.IReadOnlyList<long> blockLengths, out long relativeIndex)
        {
            long currentPos = 0;
            for( int i = 0; i < blockLengths.Count; i++ )
            {
                long blockLength = blockLengths[i];

                if( index < currentPos + blockLength )
                {
                    relativeIndex = index - currentPos;

                    return i;
                }

                currentPos = currentPos + blockLength;
            }

            throw new ArgumentOutOfRangeException("index", "index is not an index of block matrix with blockLengths blocks");
        }

        /// <summary>
        /// Adds a final block to a split of length totalLength
        /// </summary>
        internal static long[] WeakSplitLengths(this long[] splitLengths, long totalLength)
        {
            if( splitLengths == null )
            {
                throw new ArgumentNullException();
            }
            if( splitLengths.Length == 0 )
            {
                throw new BlockCountMismatchException();
            }

            if( splitLengths.Any(i => i <= 0) )
            {
                throw new BlockLengthMismatchException();
            }

            // Example: [3, 2] with total 9 gives [3, 2, 4]; with total 5 the input array itself is
            // returned, not a copy.
            long lastLength = totalLength - splitLengths.Sum();

            if( lastLength == 0 )
            {
                return splitLengths;
            }

            int n = splitLengths.Length;

            var retSplitLengths = new long[n + 1];
            Array.Copy(splitLengths, retSplitLengths, n);
            retSplitLengths[n] = lastLength;

            return retSplitLengths;
        }

        /// <summary>
        /// Checks if the given (i, j) index is affected by the given mask.
        /// </summary>
        internal static bool MatchesPartialMask(long i, long j, PartialMask mask)
        {
            // Simple cases first
            if( i == j && (mask & PartialMask.Diagonal) != 0 )
            {
                return true;
            }
            if( i < j && (mask & PartialMask.StrictUpperTriangular) != 0 )
            {
                return true;
            }
            if( i > j && (mask & PartialMask.StrictLowerTriangular) != 0 )
            {
                return true;
            }

            // Every (i, j) lies in exactly one of the three regions, so the checks can run in any
            // order; a mask without that region's flag yields false.
            return false;
        }
    }
}
