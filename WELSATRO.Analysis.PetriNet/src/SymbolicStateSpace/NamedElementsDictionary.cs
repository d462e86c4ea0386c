/*
 * Two-way lookup between element id strings and integer indices. It can be built from either
 * direction and copies its input, so later changes to that input do not show through.
 */
using System.Collections.Generic;
using System.Linq;

namespace WELSATRO.Analysis.PetriNet.SymbolicStateSpace
{
    public class NamedElementsDictionary : INamedElements
    {
        private readonly IDictionary<string, int> idToIndex;
        private readonly string[] indexToId;

        public NamedElementsDictionary(IDictionary<string, int> idToIndexMapping)
        {
            idToIndex = new Dictionary<string, int>(idToIndexMapping);
            indexToId = new string[idToIndexMapping.Count];
            foreach (var @var in idToIndexMapping)
            {
                // Indices must be distinct values from 0 to Count - 1; a larger index throws, and
                // a repeated one leaves a slot null.
                indexToId[@var.Value] = @var.Key;
            }
        }

        public NamedElementsDictionary(IReadOnlyList<string> indexToIdMapping)
        {
            idToIndex = new Dictionary<string, int>(indexToIdMapping.Count);
            indexToId = indexToIdMapping.ToArray();

            for (var i = 0; i < indexToIdMapping.Count; i++)
            {
                // A duplicate id makes Add throw. Example: ["p1", "p2"] gives this["p2"] = 1 and
                // this[0] = "p1".
                idToIndex.Add(indexToIdMapping[i], i);
            }
        }

        public int this[string elementId]
        {
            get { return idToIndex[elementId]; }
        }

        public string this[int elementIndex]
        {
            get { return indexToId[elementIndex]; }
        }
    }
}
