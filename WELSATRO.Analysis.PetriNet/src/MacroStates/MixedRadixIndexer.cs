/*
 * Converts between a list of per-dimension indices and a single flat index, with the first
 * dimension most significant. For bases {3, 4, 5} the count is 60, and indices {2, 1, 3} map to
 * 2*20 + 1*5 + 3 = 48; decoding 48 gives 2, then 1 from remainder 8, then 3 from remainder 3.
 */
using System;

namespace WELSATRO.Analysis.PetriNet.MacroStates
{
    public class MixedRadixIndexer
    {
        public MixedRadixIndexer(long[] bases)
        {
            // Copied so later changes to the caller's array do not alter the indexer; an empty
            // array yields a count of one.
            this.Bases = (long[])bases.Clone();
            ProductIndexCount = 1;
            foreach (var b in bases)
            {
                ProductIndexCount *= b;
            }
        }

        public long[] Bases { get; private set; }
        public int NumberOfBases { get { return Bases.GetLength(0); } }
        public long ProductIndexCount { get; private set; }

        public long ToProductIndex(long[] indices)
        {
            var size = indices.GetLength(0);
            if (Bases.GetLength(0) != size)
            {
                // The array overload validates the length and each index range, throwing
                // InvalidOperationException; the pointer overload checks nothing and needs
                // NumberOfBases readable elements.
                throw new InvalidOperationException();
            }
            for (int i = 0; i < size; i++)
            {
                if (indices[i] < 0 || indices[i] >= Bases[i])
                {
                    throw new InvalidOperationException();
                }
            }
            long result = 0;
            // Starts from the full product and divides by each base in turn, leaving the weight of
            // position i.
            long currentProduct = ProductIndexCount;
            for (int i = 0; i < size; i++)
            {
                currentProduct /= Bases[i];
                result += indices[i] * currentProduct;
            }
            return result;
        }

        public unsafe long ToProductIndex(long* indices)
        {
            var size = Bases.GetLength(0);
            long result = 0;
            long currentProduct = ProductIndexCount;
            for (int i = 0; i < size; i++)
            {
                currentProduct /= Bases[i];
                result += indices[i] * currentProduct;
            }
            return result;
        }

        public long[] ToMixedIndices(long productIndex, long[] target = null)
        {
            var size = Bases.Length;
            // A given target is filled and returned and must hold at least NumberOfBases elements;
            // productIndex is not range checked.
            var mixedIndices = target ?? new long[size];
            long currentProduct = ProductIndexCount;
            for (int i = 0; i < size; i++)
            {
                currentProduct /= Bases[i];
                mixedIndices[i] = productIndex / currentProduct;
                productIndex -= currentProduct * mixedIndices[i];
            }
            return mixedIndices;
        }

        public unsafe void ToMixedIndices(long productIndex, long* result)
        {
            var size = Bases.Length;
            long currentProduct = ProductIndexCount;
            for (int i = 0; i < size; i++)
            {
                currentProduct /= Bases[i];
                result[i] = productIndex / currentProduct;
                productIndex -= currentProduct * result[i];
            }
        }
    }
}
