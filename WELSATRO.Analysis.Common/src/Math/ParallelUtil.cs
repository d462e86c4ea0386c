/*
 * Wraps Parallel.For to run plain index ranges, fixed-size index chunks, two-dimensional ranges
 * and parallel sums. Each wrapper catches the AggregateException raised by Parallel.For and
 * rethrows its InnerException, so callers see that exception instead of the aggregate. The sum
 * helpers let each worker add into its own local total without locking. They then merge the
 * per-worker totals under a lock with MathUtil.KahanSum, which keeps a running sum and
 * compensation value c.
 */
using System;
using System.Threading.Tasks;

namespace WELSATRO.Analysis.Common.Math
{
    public static class ParallelUtil
    {
        public static void For(int fromInclusive, int toExclusive, Action<int> body)
        {
            try
            {
                // Uses the thread-local overload with a null local value that carries nothing, so
                // each iteration only calls body.
                Parallel.For<object>(
                    fromInclusive, toExclusive,
                    () => null,
                    (i, state, local) =>
                    {
                        body(i);
                        return null;
                    },
                    local => { });
            }
            catch( AggregateException e )
            {
                // Try to re-throw the first inner exception
                throw e.InnerException;
            }
        }

        public static void For(long fromInclusive, long toExclusive, Action<long> body)
        {
            try
            {
                Parallel.For<object>(
                    fromInclusive, toExclusive,
                    () => null,
                    (i, state, local) =>
                    {
                        body(i);
                        return null;
                    },
                    local => { });
            }
            catch( AggregateException e )
            {
                // Try to re-throw the first inner exception
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Splits [fromInclusive, toExclusive) into consecutive chunks of blockSize and calls
        /// body(from, to) for each chunk in parallel. With an empty range, blocks works out to (−1
        /// / blockSize) + 1 = 1, so body is still called once with from equal to to.
        /// </summary>
        public static void BlockFor(long fromInclusive, long toExclusive, long blockSize, Action<long, long> body)
        {
            // Calculate the number of blocks
            long blocks = (toExclusive - fromInclusive - 1) / blockSize + 1;

            try
            {
                Parallel.For<object>(
                    0, blocks,
                    () => null,
                    (i, state, local) =>
                    {
                        long from = fromInclusive + i * blockSize;
                        // Clamps the last chunk. With from 0, to 10 and size 4 there are 9 / 4 + 1
                        // = 3 chunks: [0,4), [4,8) and [8,10).
                        long to = System.Math.Min(from + blockSize, toExclusive);

                        body(from, to);
                        return null;
                    },
                    local => { });
            }
            catch( AggregateException e )
            {
                // Try to re-throw the first inner exception
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Flattens the rectangle into one index range of (toExclusive − fromInclusive) × range2
        /// iterations, so Parallel.For balances work across both dimensions at once.
        /// </summary>
        public static void For(int fromInclusive, int toExclusive, int fromInclusive2, int toExclusive2, Action<int, int> body)
        {
            int range2 = toExclusive2 - fromInclusive2;

            try
            {
                Parallel.For<object>(
                    0, (toExclusive - fromInclusive) * range2,
                    () => null,
                    (i, state, local) =>
                    {
                        // Row-major decode. With range2 = 3, flat index 7 gives i1 = 2 +
                        // fromInclusive and i2 = 1 + fromInclusive2.
                        int i1 = i / range2 + fromInclusive;
                        int i2 = i % range2 + fromInclusive2;
                        body(i1, i2);
                        return null;
                    },
                    local => { });
            }
            catch( AggregateException e )
            {
                // Try to re-throw the first inner exception
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Each worker adds body(i) into a plain local double. Only the per-worker totals pass
        /// through the locked Kahan merge.
        /// </summary>
        public static double Sum(int fromInclusive, int toExclusive, Func<int, double> body)
        {
            object syncObj = new object();
            double sum = 0.0;
            double c = 0.0;

            try
            {
                Parallel.For(
                    fromInclusive, toExclusive,
                    () => 0.0,
                    (i, state, localSum) => localSum + body(i),
                    localSum =>
                    {
                        // The lock is needed because the finalizer delegates of different workers
                        // can run concurrently, and they all update sum and c by reference.
                        lock( syncObj )
                        {
                            MathUtil.KahanSum(localSum, ref sum, ref c);
                        }
                    });

                return sum + c;
            }
            catch( AggregateException e )
            {
                // Try to re-throw the first inner exception
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Same scheme for EFloat. Per-worker accumulation uses the + operator without the context,
        /// while the merge and the final Add round with the given context.
        /// </summary>
        public static PeterO.Numbers.EFloat Sum(int fromInclusive, int toExclusive, PeterO.Numbers.EContext context,
            Func<int, PeterO.Numbers.EFloat> body)
        {
            object syncObj = new object();
            PeterO.Numbers.EFloat sum = PeterO.Numbers.EFloat.Zero;
            PeterO.Numbers.EFloat c = PeterO.Numbers.EFloat.Zero;

            try
            {
                Parallel.For(
                    fromInclusive, toExclusive,
                    () => PeterO.Numbers.EFloat.Zero,
                    (i, state, localSum) => localSum + body(i),
                    localSum =>
                    {
                        lock( syncObj )
                        {
                            MathUtil.KahanSum(localSum, context, ref sum, ref c);
                        }
                    });

                return sum.Add(c, context);
            }
            catch( AggregateException e )
            {
                // Try to re-throw the first inner exception
                throw e.InnerException;
            }
        }

        /// <summary>
        /// Combines BlockFor's chunking with Sum's merging: body returns the partial sum of one
        /// chunk [from, to), and the chunk count follows the same formula as BlockFor.
        /// </summary>
        public static double BlockSum(long fromInclusive, long toExclusive, long blockSize, Func<long, long, double> body)
        {
            // Calculate the number of blocks
            long blocks = (toExclusive - fromInclusive - 1) / blockSize + 1;

            object syncObj = new object();
            double sum = 0.0;
            double c = 0.0;

            try
            {
                Parallel.For(
                    0, blocks,
                    () => 0.0,
                    (i, state, localSum) =>
                    {
                        long from = fromInclusive + i * blockSize;
                        long to = System.Math.Min(from + blockSize, toExclusive);

                        return localSum + body(from, to);
                    },
                    localSum =>
                    {
                        lock( syncObj )
                        {
                            MathUtil.KahanSum(localSum, ref sum, ref c);
                        }
                    });

                return sum + c;
            }
            catch( AggregateException e )
            {
                // Try to re-throw the first inner exception
                throw e.InnerException;
            }
        }

        /// <summary>
        /// EFloat version of BlockSum. Unlike the EFloat Sum, the per-worker accumulation here also
        /// rounds with the context.
        /// </summary>
        public static PeterO.Numbers.EFloat BlockSum(long fromInclusive, long toExclusive, long blockSize, PeterO.Numbers.EContext context,
            Func<long, long, PeterO.Numbers.EFloat> body)
        {
            // Calculate the number of blocks
            long blocks = (toExclusive - fromInclusive - 1) / blockSize + 1;

            object syncObj = new object();
            PeterO.Numbers.EFloat sum = PeterO.Numbers.EFloat.Zero;
            PeterO.Numbers.EFloat c = PeterO.Numbers.EFloat.Zero;

            try
            {
                Parallel.For(
                    0, blocks,
                    () => PeterO.Numbers.EFloat.Zero,
                    (i, state, localSum) =>
                    {
                        long from = fromInclusive + i * blockSize;
                        long to = System.Math.Min(from + blockSize, toExclusive);

                        return localSum.Add(body(from, to), context);
                    },
                    localSum =>
                    {
                        lock( syncObj )
                        {
                            MathUtil.KahanSum(localSum, context, ref sum, ref c);
                        }
                    });

                return sum.Add(c, context);
            }
            catch( AggregateException e )
            {
                // Try to re-throw the first inner exception
                throw e.InnerException;
            }
        }
    }
}
