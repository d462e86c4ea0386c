using System;
using System.Collections.Generic;
using System.Linq;

namespace WELSATRO.Analysis.PetriNet.MacroStates
{
    /// <summary>
    /// Implements the <see cref="ILocalStateMapping"/> with two-dimensional indices.
    /// </summary>
    internal class LocalStateMapping : ILocalStateMapping
    {
        private readonly int microStateCount;
        private readonly int macroStateCount;

        private readonly Dictionary<int, PartitionedIndex> toPartitionedIndexMapping;

        private readonly int[][] toFlatIndexMapping;

        /// <summary>
        /// Each inner sequence is one macro state, and an item's position within it is its relative
        /// micro index. For example, {{4,0},{2}} maps 0 to (0,1), 2 to (1,0) and 4 to (0,0).
        /// </summary>
        public LocalStateMapping(IEnumerable<IEnumerable<int>> statePartitions)
        {
            this.toFlatIndexMapping = statePartitions.Select(i => i.ToArray()).ToArray();
            this.macroStateCount = this.toFlatIndexMapping.Length;

            this.toPartitionedIndexMapping = new Dictionary<int, PartitionedIndex>();

            var maxIndex = 0;

            for (var macroState = 0; macroState < macroStateCount; macroState++)
            {
                var currentMicroStates = this.toFlatIndexMapping[macroState];

                for (var relativeIndex = 0; relativeIndex < currentMicroStates.Length; relativeIndex++)
                {
                    var microStateId = currentMicroStates[relativeIndex];
                    // Negative ids are rejected. Gaps are allowed, so MicroStateCount is the
                    // highest id plus one, not the number of ids mapped; in the example above it
                    // is 5.
                    if (microStateId < 0)
                    {
                        throw new ArgumentException("Invalid micro state " + microStateId, "statePartitions");
                    }

                    // Dictionary.Add throws on a repeated key. That exception is rewrapped to
                    // report which micro state is duplicated.
                    try
                    {
                        this.toPartitionedIndexMapping.Add(microStateId, new PartitionedIndex(macroState, relativeIndex));
                    }
                    catch (ArgumentException e)
                    {
                        throw new ArgumentException("Duplicated micro state " + microStateId, "statePartitions", e);
                    }

                    if (microStateId > maxIndex)
                    {
                        maxIndex = microStateId;
                    }
                }
            }

            // With no micro states at all, maxIndex stays 0 and the count is 1.
            this.microStateCount = maxIndex + 1;
        }

        /// <summary>
        /// Gets the amount of states contained by this mapping.
        /// </summary>
        public int MicroStateCount
        {
            get { return this.microStateCount; }
        }

        /// <summary>
        /// Gets the amount of states contained by this mapping.
        /// </summary>
        public int MacroStateCount
        {
            get { return this.macroStateCount; }
        }

        /// <summary>
        /// Converts a flat index to its equivalent partitioned coordinate.
        /// </summary>
        /// <param name="flatState">The flat state to convert.</param>
        /// <param name="localMacroState">The output macro state.</param>
        /// <param name="relativeMicroState">The output micro state.</param>
        /// <returns>True if the flat index is handled by this mapping, false otherwise.</returns>
        public bool ToPartitionedIndex(int flatState, out int localMacroState, out int relativeMicroState)
        {
            PartitionedIndex partitioned;
            if (this.toPartitionedIndexMapping.TryGetValue(flatState, out partitioned))
            {
                localMacroState = partitioned.MacroState;
                relativeMicroState = partitioned.RelativeIndex;
                return true;
            }

            localMacroState = -1;
            relativeMicroState = -1;
            return false;
        }

        /// <summary>
        /// Converts a partitioned coordinate to its equivalent flat index.
        /// </summary>
        /// <param name="localMacroState">The macro state of the partitioned index.</param>
        /// <param name="relativeMicroState">The micro state of the partitioned index.</param>
        /// <returns>The flat index of the partitioned coordinate.</returns>
        public int ToFlatIndex(int localMacroState, int relativeMicroState)
        {
            // Indices out of range throw; there is no false return here, unlike
            // ToPartitionedIndex.
            return this.toFlatIndexMapping[localMacroState][relativeMicroState];
        }

        /// <summary>
        /// Gets the size of the given macro state.
        /// </summary>
        /// <param name="localMacroState">The macro state.</param>
        /// <returns>The number of micro states handled by the local macro state.</returns>
        public int GetMacroStateSize(int localMacroState)
        {
            return this.toFlatIndexMapping[localMacroState].Length;
        }

        public override string ToString()
        {
            return string.Join(", ", this.toFlatIndexMapping.Select(i => "{" + string.Join(", ", i) + "}"));
        }

        private struct PartitionedIndex
        {
            public readonly int MacroState;
            public readonly int RelativeIndex;

            public PartitionedIndex(int macroState, int relativeIndex)
            {
                this.MacroState = macroState;
                this.RelativeIndex = relativeIndex;
            }
        }
    }
}
