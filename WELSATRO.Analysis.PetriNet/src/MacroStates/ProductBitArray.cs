/*
 * Presents a reachability BitArray over component micro states as a bit array over macro states. A
 * flat index is decoded by the current indexer, each component's macro index is mapped to a micro
 * state through its MacroMicroMapping, and the original indexer turns those micro states into the
 * BitArray position. currentShift rotates the component order so that the shifted component sits
 * at position zero.
 */
using System;
using System.Collections;
using System.Text;

namespace WELSATRO.Analysis.PetriNet.MacroStates
{
    public class ProductBitArray : IBitArray
    {
        private readonly BitArray originalBitArray;
        private readonly MixedRadixIndexer originalIndexer;
        private readonly MacroMicroMapping[] macroMicroMappings;
        private readonly int currentShift;
        private readonly MixedRadixIndexer currentIndexer;
        
        public ProductBitArray(BitArray originalBitArray, MixedRadixIndexer originalIndexer, MacroMicroMapping[] macroMicroMappings, int currentShift, MixedRadixIndexer currentIndexer)
        {
            this.originalBitArray = originalBitArray;
            this.originalIndexer = originalIndexer;
            this.macroMicroMappings = macroMicroMappings;
            this.currentShift = currentShift;
            this.currentIndexer = currentIndexer;
        }

        public long Length
        {
            get
            {
                return currentIndexer.ProductIndexCount;
            }
        }

        public unsafe bool this[int index]
        {
            get
            {
                if (index < 0 || index >= currentIndexer.ProductIndexCount)
                {
                    throw new IndexOutOfRangeException("index");
                }

                var numberOfComponents = currentIndexer.Bases.GetLength(0);
                // Stack buffers avoid a heap allocation on each read; their sizes follow the base
                // count and the mapping count.
                var macroStateIndices = stackalloc long[numberOfComponents];
                currentIndexer.ToMixedIndices(index, macroStateIndices);

                var size = macroMicroMappings.GetLength(0);
                var microStateIndices = stackalloc long[size];
                // With 3 components and shift 1, additive is 2, so components 0, 1, 2 read
                // positions 2, 0, 1.
                var additive = numberOfComponents - currentShift;
                for (int i = 0; i < size; i++)
                {
                    int macroIndex = (i + additive) % numberOfComponents;
                    microStateIndices[i] = macroMicroMappings[i].ToMicroState(macroStateIndices[macroIndex]);
                }
                // The product of micro state counts must fit in an int for the BitArray lookup.
                var productIndex = (int)(originalIndexer.ToProductIndex(microStateIndices));
                return originalBitArray[productIndex];
            }
        }

        public override string ToString()
        {
            // Bits are written as "1, " or "0, " with no separator after the last; Length must be
            // at least one or reading index -1 throws.
            var length = (int)Length;
            var sb = new StringBuilder(length * 3);
            for (int i = 0; i < length - 1; i++)
            {
                sb.Append(this[i] ? "1, " : "0, ");
            }
            sb.Append(this[length - 1] ? "1" : "0");
            return sb.ToString();
        }
    }
}
