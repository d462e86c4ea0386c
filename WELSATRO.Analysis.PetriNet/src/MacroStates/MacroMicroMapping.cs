/*
 * Groups micro states into macro states, keeping a list of members per macro state and a
 * fixed-size array from each micro state back to its macro state, both filled only through
 * AddMapping. A micro state's position in its macro state's list is its relative index, so the
 * order of AddMapping calls fixes those indices. Before any mapping is added the object acts as an
 * identity: the macro count equals the micro count and ToMicroState returns its argument.
 */
namespace WELSATRO.Analysis.PetriNet.MacroStates
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public class MacroMicroMapping
    {
        private readonly long numberOfMicroStates;

        private readonly Dictionary<long, List<long>> mapping = new Dictionary<long, List<long>>();

        /// <summary>
        /// Indexed by micro state, so AddMapping and ToMacroState throw IndexOutOfRangeException
        /// outside 0 to numberOfMicroStates - 1; unmapped entries read as macro state 0.
        /// </summary>
        private readonly long[] reverseMapping;

        public MacroMicroMapping(long numberOfMicroStates)
        {
            this.numberOfMicroStates = numberOfMicroStates;
            this.reverseMapping = new long[numberOfMicroStates];
        }

        public long MacroStateNumber
        {
            get {
                if (this.mapping.Count != 0)
                {
                    return mapping.Count;
                }

                return this.numberOfMicroStates;
            }
        }

        public List<long> GetMicroStates(long macroState)
        {
            if (!this.mapping.ContainsKey(macroState))
            {
                throw new ArgumentException();
            }

            return this.mapping[macroState];
        }

        public long MicroStateNumber(long macroState)
        {
            if (!this.mapping.ContainsKey(macroState))
            {
                throw new ArgumentException();
            }

            return this.mapping[macroState].Count;
        }

        /// <summary>
        /// Returns the first micro state added to the macro state, or the input unchanged if that
        /// macro state has no entry.
        /// </summary>
        public long ToMicroState(long macroState)
        {
            if (!this.mapping.ContainsKey(macroState))
            {
                return macroState;
            }
            else
            {
                return this.mapping[macroState][0];
            }
        }

        public long ToMacroState(long microState)
        {
            return this.reverseMapping[microState];
        }

        public long GetRelativeMicroStateIndex(long macroState, long microState)
        {
            if (!this.mapping.ContainsKey(macroState))
            {
                throw new InvalidOperationException();
            }

            // Linear search through the member list, in insertion order.
            int localIndex = this.mapping[macroState].IndexOf(microState);
            if (localIndex == -1)
            {
                throw new InvalidOperationException();
            }

            return localIndex;
        }

        /// <summary>
        /// Repeated calls are not detected: the micro state is appended to the list again, and the
        /// reverse entry keeps only the last macro state given.
        /// </summary>
        public void AddMapping(long macroState, long microState)
        {
            this.reverseMapping[microState] = macroState;

            if (this.mapping.ContainsKey(macroState))
            {
                this.mapping[macroState].Add(microState);
            }
            else
            {
                List<long> newMacroList = new List<long> { microState };
                this.mapping.Add(macroState, newMacroList);
            }
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            var keys = this.mapping.Keys.ToList();
            keys.Sort();

            foreach (var key in keys)
            {
                builder.Append(key + ": " + string.Join(", ", this.mapping[key])).AppendLine();
            }

            return builder.ToString();
        }
    }
}
