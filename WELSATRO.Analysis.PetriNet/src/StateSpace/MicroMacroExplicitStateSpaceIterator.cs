namespace WELSATRO.Analysis.PetriNet.StateSpace
{
    using MacroStates;
    using System.Collections.Generic;

    /// <summary>
    ///     An iterator of a combined micro-macro state-space that iterates over all product micro states. 
    /// </summary>
    public class MicroMacroExplicitStateSpaceIterator : IExplicitStateSpaceIterator
    {
        /// <summary>
        /// Indexed by component; each mapping lists the micro states belonging to one of that
        /// component's macro states.
        /// </summary>
        private readonly MacroMicroMapping[] componentMacroMappings;
        private readonly MixedRadixIndexer macroStateSpaceIndexer;
        private readonly IBitArray macroStateSpaceReachability;
        /// <summary>
        /// Index into the product macro state space; -1 means MoveNext has not yet been called
        /// since construction or Reset.
        /// </summary>
        private int currentProductMacroState;
        /// <summary>
        /// Scratch buffers reused on every step, one slot per component; StateIndices exposes the
        /// micro buffer directly, so its contents change after each MoveNext.
        /// </summary>
        private readonly long[] macroStateIndices;
        private readonly long[] microStateIndices;
        private readonly int componentNumber;

        /// <summary>
        ///     Initializes a new instance of the <see cref="MicroMacroExplicitStateSpaceIterator"/> class.
        /// </summary>
        /// <param name="componentMacroMappings">
        ///     An array of the component macro mappings.
        /// </param>
        /// <param name="macroStateSpaceIndexer">
        ///     The mixed radix indexer of the macro state-space.
        /// </param>
        /// <param name="macroStateSpaceReachability">
        ///     The flags indicating whether a product macro state is reachable by its index.
        /// </param>
        public MicroMacroExplicitStateSpaceIterator(
            MacroMicroMapping[] componentMacroMappings, 
            MixedRadixIndexer macroStateSpaceIndexer, 
            IBitArray macroStateSpaceReachability)
        {
            this.componentMacroMappings = componentMacroMappings;
            this.macroStateSpaceIndexer = macroStateSpaceIndexer;
            this.macroStateSpaceReachability = macroStateSpaceReachability;
            // Number of components; every per-component buffer below has this length.
            this.componentNumber = componentMacroMappings.GetLength(0);
            this.macroStateIndices = new long[this.componentNumber];
            this.microStateIndices = new long[this.componentNumber];
            this.CurrentState = -1;
            this.currentProductMacroState = -1;
        }

        /// <summary>
        /// Gets the indices of each component of the current state.
        /// </summary>
        public IReadOnlyList<long> StateIndices
        {
            get
            {
                return this.microStateIndices;
            }
        }

        /// <summary>
        /// Gets the index of the current state.
        /// </summary>
        public long CurrentState { get; private set; }

        /// <summary>
        /// Decodes the product macro index into one macro index per component, then picks the first
        /// micro state of each, which is where iteration within that product macro state starts.
        /// </summary>
        private void SetFirstStateOfProductMacroState(int productMacroState)
        {
            // Mixed radix decoding: with component sizes 2 and 3, product index 4 gives macro
            // indices (1, 1).
            this.macroStateSpaceIndexer.ToMixedIndices(productMacroState, this.macroStateIndices);
            for (int comp = 0; comp < this.componentNumber; comp++)
            {
                this.microStateIndices[comp] = this.componentMacroMappings[comp].GetMicroStates(
                    this.macroStateIndices[comp])[0];
            }
        }

        /// <summary>
        /// Advancs the state of the iterator to the next state of the collection.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the enumerator was successfully advanced to the next element; 
        /// <see langword="false"/> if the enumerator has passed the end of the collection.
        /// </returns>
        public bool MoveNext()
        {
            // If current state is uninitialized, initialize indices to point to the first state. 
            if (this.currentProductMacroState == -1)
            {
                // Finds the first reachable product macro state. If none is reachable,
                // currentProductMacroState stays -1 and false is returned.
                for (int productMacroStateIndex = this.currentProductMacroState + 1; 
                    productMacroStateIndex < this.macroStateSpaceReachability.Length; 
                    productMacroStateIndex++)
                {
                    if (this.macroStateSpaceReachability[productMacroStateIndex])
                    {
                        this.currentProductMacroState = productMacroStateIndex;
                        break;
                    }
                }

                if (this.currentProductMacroState == -1)
                {
                    return false;
                }

                // The first call returns true whenever a reachable product macro state exists.
                this.SetFirstStateOfProductMacroState(this.currentProductMacroState);
                this.CurrentState++;
                return true;
            }

            bool? exitLoop = null;
            while (exitLoop == null)
            {
                // Increment the rightmost microstate index that has untested microstates
                bool? uninitialized = null;
                // Works like an odometer: the rightmost component advances first, and a component
                // is carried left only when its micro states within the current macro state are
                // used up.
                for (int incComp = this.componentNumber - 1; uninitialized == null; incComp--)
                {
                    if (incComp == -1)
                    {
                        // All microstates in the current macrostate combination have been exhausted, move to next
                        uninitialized = false;
                    }
                    else
                    {
                        MacroMicroMapping indexHolder = this.componentMacroMappings[incComp];
                        long currentMacroIndex = this.macroStateIndices[incComp];
                        long currentMicroIndex = this.microStateIndices[incComp];
                        long nrMicroInCurrentMacro = indexHolder.MicroStateNumber(currentMacroIndex);
                        List<long> microStatesOfMacro = indexHolder.GetMicroStates(currentMacroIndex);

                        // Position of the current micro state within its macro state's list, found
                        // by a linear search on every step, so the list must not contain
                        // duplicates.
                        int microIndex = microStatesOfMacro.IndexOf(currentMicroIndex);
                        // A component with only one micro state never advances here and always
                        // carries.
                        if (microIndex < nrMicroInCurrentMacro - 1)
                        {
                            // New microstate index of current component found! 
                            this.microStateIndices[incComp] = microStatesOfMacro[microIndex + 1];

                            // Reinitialize state indices to the right
                            for (int reinit = incComp + 1; reinit < this.componentNumber; reinit++)
                            {
                                // Components to the right of the one that advanced restart at
                                // their first micro state, so each combination is produced exactly
                                // once.
                                long reinitMacroIndex = this.macroStateIndices[reinit];
                                MacroMicroMapping indexStorage = this.componentMacroMappings[reinit];
                                this.microStateIndices[reinit] = indexStorage.GetMicroStates(reinitMacroIndex)[0];
                            }

                            uninitialized = true;
                            exitLoop = true;
                        }
                        else
                        {
                            // All microstates of the current component are exhausted, 
                            // the next (more left) component will be evaluated
                        }
                    }
                }

                // Reached when every component carried, meaning all micro combinations of this
                // product macro state have been visited.
                if (exitLoop == false || exitLoop == null)
                {
                    // Perform next possible macro state combination
                    int? newCurrentMacroProductState = null;
                    // Skips unreachable product macro states, so only reachable combinations are
                    // ever produced.
                    for (int nextProductMacroStateIndex = this.currentProductMacroState + 1; 
                        nextProductMacroStateIndex < this.macroStateSpaceReachability.Length;
                        nextProductMacroStateIndex++)
                    {
                        if (this.macroStateSpaceReachability[nextProductMacroStateIndex])
                        {
                            newCurrentMacroProductState = nextProductMacroStateIndex;
                            break;
                        }
                    }

                    // No reachable product macro state remains; MoveNext returns false and
                    // CurrentState is left unchanged.
                    if (newCurrentMacroProductState == null)
                    {
                        // All macro state combinations are exhausted, stop altogether
                        exitLoop = false;
                    }
                    else
                    {
                        this.currentProductMacroState = newCurrentMacroProductState.Value;
                        this.SetFirstStateOfProductMacroState(this.currentProductMacroState);
                        exitLoop = true;
                    }
                }
            }

            if (exitLoop == true)
            {
                // CurrentState is a running count of product micro states visited, not a position
                // in any single state space.
                this.CurrentState++;
            }

            return exitLoop.Value;
        }

        /// <summary>
        /// Sets the iterator to its initial position, which is before the first element in the collection.
        /// </summary>
        public void Reset()
        {
            // Clears only the counters; the index buffers keep stale values until the next
            // MoveNext overwrites them.
            this.CurrentState = -1;
            this.currentProductMacroState = -1;
        }
    }
}
