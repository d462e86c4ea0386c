/*
 * Extension helpers for int and long arrays: cyclic shifts, projection onto chosen indices,
 * element-wise comparison and arithmetic, equality checks, and a byte-wise FNV-1a hash. Methods
 * with an optional result array write into it when one is given and allocate one otherwise, so
 * callers can reuse buffers. The comparison and arithmetic methods loop over the first array's
 * length, so the second array must be at least that long.
 */
namespace WELSATRO.Analysis.PetriNet
{
    public static class ArrayUtils
    {
        public static long[] ShiftToLeft(this long[] dis, int shift, long[] result = null)
        {
            var length = dis.GetLength(0);
            // Valid shifts run from 0 to length inclusive; a shift equal to length gives an
            // unchanged copy.
            if (shift < 0 || shift > length) throw new System.ArgumentException("shift");

            // Passing dis itself as result would overwrite entries before they are read, unless
            // shift is 0 or length.
            result = result ?? new long[length];
            for (var i = 0; i < length; i++)
            {
                // Example: dis [a,b,c,d] with shift 1 gives [b,c,d,a].
                result[i] = dis[(i + shift) % length];

            }

            return result;
        }

        public static long[] ShiftToRight(this long[] dis, int shift, long[] result = null)
        {
            // A right shift by k is a left shift by length minus k; with length 4 and shift 1 that
            // is a left shift by 3, turning [a,b,c,d] into [d,a,b,c].
            return dis.ShiftToLeft(dis.GetLength(0) - shift, result);
        }

        public static int[] ProjectElements(this int[] dis, int[] indicesToProject, int[] result = null)
        {
            // Example: dis [5,7,9] with indices [2,0] gives [9,5]. Indices may repeat.
            result = result ?? new int[indicesToProject.GetLength(0)];            

            for (var i = 0; i < indicesToProject.GetLength(0); i++)
            {
                result[i] = dis[indicesToProject[i]];
            }

            return result;
        }

        /// <summary>
        /// Writes into caller-owned memory, which must hold at least indicesToProject.Length ints.
        /// </summary>
        public static unsafe void ProjectElements(this int[] dis, int[] indicesToProject, int* result)
        {
            for (var i = 0; i < indicesToProject.GetLength(0); i++)
            {
                result[i] = dis[indicesToProject[i]];
            }
        }

        /// <summary>
        /// An empty dis gives true.
        /// </summary>
        public static bool GreaterThanOrEqualTo(this int[] dis, int[] array)
        {
            var length = dis.GetLength(0);
            
            for (var i = 0; i < length; i++)
            {
                if (dis[i] < array[i]) return false;
            }

            return true;
        }

        /// <summary>
        /// An empty dis gives false.
        /// </summary>
        public static bool AnyGreaterThanOrEqualTo(this int[] dis, int[] array)
        {
            var length = dis.GetLength(0);

            for (var i = 0; i < length; i++)
            {
                if (dis[i] >= array[i]) return true;
            }

            return false;
        }

        public static bool LessThanExceptForZero(this int[] dis, int[] array)
        {
            var length = dis.GetLength(0);

            for (var i = 0; i < length; i++)
            {
                // A zero in array imposes nothing; elsewhere dis must be strictly smaller.
                // Example: dis [3,0] against [0,1] is true, and dis [1,1] against [0,1] is false.
                if (array[i] != 0 && dis[i] >= array[i])
                {
                    return false;
                }
            }

            return true;
        }

        public static int[] Add(this int[] dis, int[] array, int[] result = null)
        {
            // Each index is read before it is written, so result may be dis or array itself.
            result = result ?? new int[array.GetLength(0)];

            var length = dis.GetLength(0);
            for (var i = 0; i < length; i++)
            {
                result[i] = dis[i] + array[i];
            }

            return result;
        }

        public static int[] Subtract(this int[] dis, int[] array, int[] result = null)
        {
            result = result ?? new int[array.GetLength(0)];

            var length = dis.GetLength(0);
            for (var i = 0; i < length; i++)
            {
                result[i] = dis[i] - array[i];
            }

            return result;
        }

        /// <summary>
        /// Pins the managed array so its bytes can be hashed in place.
        /// </summary>
        public static unsafe long CreateHash(this int[] array)
        {
            fixed (int* pArray = array)
            {
                return CreateHash(pArray, array.Length);
            }
        }

        public static unsafe long CreateHash(int* array, int length)
        {
            const long fnvOffsetBasis = unchecked((long) 0xcbf29ce484222325);
            const long fnvPrime = 0x100000001b3;

            long hash = fnvOffsetBasis;            
            // Hashes the raw bytes of each int, four per int, so the value depends on the
            // platform's byte order.
            var pArrayAsByteArray = (byte*) array;

            length = length * 4;
            for (var i = 0; i < length; i++)
            {
                unchecked
                {
                    // FNV-1a step: XOR in one byte, then multiply by the prime, letting the
                    // product wrap around.
                    hash = (hash ^ pArrayAsByteArray[i]) * fnvPrime;
                }
            }

            return hash;
        }

        public static bool ArrayEqual(this int[] a, int[] b)
        {
            var length = a.GetLength(0);
            if (length != b.GetLength(0)) return false;
            
            for (var i = 0; i < length; i++)
            {
                if (a[i] != b[i]) return false;
            }

            return true;
        }

        /// <summary>
        /// b has no bounds check; it must hold at least a.Length ints.
        /// </summary>
        public static unsafe bool ArrayEqual(this int[] a, int* b)
        {
            var length = a.GetLength(0);
            
            for (var i = 0; i < length; i++)
            {
                if (a[i] != b[i]) return false;
            }

            return true;
        }

        public static unsafe bool ArrayEqual(int* a, int* b, int length)
        {
            for (var i = 0; i < length; i++)
            {
                if (a[i] != b[i]) return false;
            }

            return true;
        }
    }
}
