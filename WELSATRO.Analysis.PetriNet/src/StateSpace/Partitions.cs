namespace WELSATRO.Analysis.PetriNet.StateSpace
{
    using WELSATRO.Analysis.Common.Math;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A collection of partitions of a model.
    /// </summary>
    /// <typeparam name="T">
    /// The type of the elements of the partitions.
    /// </typeparam>
    public sealed class Partitions<T> : IEnumerable<IReadOnlyList<T>>
    {
        /// <summary>
        /// Outer index is the partition; the constructor neither copies nor checks disjointness.
        /// </summary>
        private readonly T[][] elements;

        /// <summary>
        ///     Initializes a new instance of the <see cref="Partitions{T}"/> class.
        /// </summary>
        /// <remarks>
        /// The partitions <paramref name="elements"/> given must be disjoint, and each element must be contained in 
        /// one and only one partition. 
        /// </remarks>
        /// <param name="elements">
        ///     The elements that makes up the partition. 
        /// </param>
        public Partitions(T[][] elements)
        {
            this.elements = elements;
        }

        /// <summary>
        /// Gets the number of partitions this object holds.
        /// </summary>
        public int NumberOfPartitions
        {
            get
            {
                return this.elements.GetLength(0);
            }
        }

        /// <summary>
        /// Gets a partition of the elements at specified partition index. 
        /// </summary>
        /// <param name="partitionIndex">
        ///     The partition index. Must be zero or greater. 
        /// </param>
        /// <returns>
        /// The partition of elements at <paramref name="partitionIndex"/>.
        /// </returns>
        public IReadOnlyList<T> this[int partitionIndex]
        {
            get
            {
                // Rejects out-of-range indices before the array access.
                if (!LengthMatchUtil.IsInIndexRange(partitionIndex, this.elements.GetLength(0)))
                {
                    throw new IndexOutOfRangeException();
                }

                return this.elements[partitionIndex];
            }
        }

        /// <summary>
        /// Gets the partition an elements is partitioned into, or -1 if the element is not in any partition. 
        /// </summary>
        /// <param name="element">
        /// The element to get the partition index of.
        /// </param>
        /// <returns>
        /// The index of the partition containing <paramref name="element"/>.
        /// </returns>
        public int InPartition(T element)
        {
            // Linear search across all partitions; if an element appears more than once, the first
            // partition wins.
            for (int partition = 0; partition < this.elements.GetLength(0); partition++)
            {
                if (this.elements[partition].Contains(element))
                {
                    return partition;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.IEnumerator"/> that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<IReadOnlyList<T>> GetEnumerator()
        {
            // Returns the live inner arrays typed as read-only lists.
            return ((IEnumerable<IReadOnlyList<T>>)this.elements).GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.IEnumerator"/> that can be used to iterate through the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
