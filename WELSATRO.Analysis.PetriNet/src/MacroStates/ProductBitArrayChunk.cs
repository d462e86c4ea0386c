/*
 * Fixed-length window over a ProductBitArray: index k reads bit start + k. It checks no bounds
 * itself; reads outside the underlying array throw there.
 */
namespace WELSATRO.Analysis.PetriNet.MacroStates
{
    public class ProductBitArrayChunk
    {
        private readonly ProductBitArray bitArray;
        private readonly int start;
        private readonly int length;

        public ProductBitArrayChunk(ProductBitArray bitArray, int start, int length)
        {
            this.bitArray = bitArray;
            this.start = start;
            this.length = length;
        }

        public int Length
        {
            get
            {
                return length;
            }
        }

        public bool this[int index]
        {
            get
            {
                return bitArray[start + index];
            }
        }
    }
}
