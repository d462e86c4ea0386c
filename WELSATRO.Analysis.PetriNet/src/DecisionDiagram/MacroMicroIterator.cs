/*
 * Enumerates micro states by walking the macro iterator and, for each macro state, stepping
 * through the product of its local micro states like an odometer, with variable 0 as the fastest
 * digit. CurrentValue follows the same numbering that MacroMicroIndexMapEddBuilder assigns. The
 * guide prunes flat indices through CanPush, PushGuide and PopGuide. Entries are pushed from the
 * top variable down, so level 0 is always the most recent push, and every push needs a matching
 * pop.
 */
using WELSATRO.Analysis.PetriNet.MacroStates;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;

namespace WELSATRO.Analysis.PetriNet.DecisionDiagram
{
    internal class MacroMicroIterator : AbstracSymbolicStateSpaceIterator
    {
        private readonly ISymbolicStateSpaceIterator macroStateSpaceIterator;
        private readonly ILocalStateMapping[] localStateMappings; // ordered as variables in decision diagram
        /// <summary>
        /// Position of the chosen micro state inside its macro state, per level. The inherited
        /// indices array holds the matching flat index.
        /// </summary>
        private readonly int[] relativeIndices;
        /// <summary>
        /// Has one extra entry so that the last entry holds the full micro state count of the
        /// current macro state.
        /// </summary>
        private readonly long[] stateOffsets;

        public MacroMicroIterator(ISymbolicStateSpaceIterator macroStateSpaceIterator, ILocalStateMapping[] localStateMappings, ISymbolicStateSpaceIteratorGuide guide)
            : base(localStateMappings.Length, guide)
        {
            this.macroStateSpaceIterator = macroStateSpaceIterator;
            this.localStateMappings = localStateMappings;
            relativeIndices = new int[localStateMappings.Length];
            stateOffsets = new long[localStateMappings.Length + 1];
        }

        protected override bool DoStart()
        {
            macroStateSpaceIterator.Reset();
            return NextMacroState();
        }

        private bool NextMacroState()
        {
            while (macroStateSpaceIterator.MoveNext())
            {
                CalculateOffsets();
                // Searches from the top variable down so the guide sees variables in that order.
                if (FollowLeftmostPath(localStateMappings.Length - 1))
                    return true;
                // If no combination is allowed, the whole macro state is skipped by adding its
                // size, so later values stay aligned.
                CurrentValue += stateOffsets[localStateMappings.Length];
            }
            return false;
        }

        private void CalculateOffsets()
        {
            long offset = 1;
            stateOffsets[0] = 1;
            for (int variable = 0; variable < localStateMappings.Length; ++variable)
            {
                // For local counts 2 and 3 this yields stateOffsets = [1, 2, 6].
                offset *= localStateMappings[variable].GetMacroStateSize(macroStateSpaceIterator.Indices[variable]);
                stateOffsets[variable + 1] = offset;
            }
        }

        /// <summary>
        /// Depth-first search for the first allowed combination on levels level down to 0. On
        /// success it records each choice and adds microState times the level's offset to
        /// CurrentValue. On failure it pops every guide entry it pushed.
        /// </summary>
        private bool FollowLeftmostPath(int level)
        {
            if (level < 0)
                return true;

            int macroState = macroStateSpaceIterator.Indices[level];
            var mapping = localStateMappings[level];
            int microStateCount = mapping.GetMacroStateSize(macroState);
            long stateOffset = stateOffsets[level];
            for (int microState = 0; microState < microStateCount; ++microState)
            {
                int flatIndex = mapping.ToFlatIndex(macroState, microState);
                if (CanPush(flatIndex))
                {
                    PushGuide(flatIndex);
                    if (FollowLeftmostPath(level - 1))
                    {
                        relativeIndices[level] = microState;
                        indices[level] = flatIndex;
                        CurrentValue += microState * stateOffset;
                        return true;
                    }
                    PopGuide();
                }
            }
            return false;
        }

        /// <summary>
        /// Advances the lowest level first. Each level removes its contribution and guide entry,
        /// then tries its later micro states, completing the levels below with leftmost paths.
        /// </summary>
        protected override bool DoMoveNext()
        {
            for (int level = 0; level < localStateMappings.Length; ++level)
            {
                int macroState = macroStateSpaceIterator.Indices[level];
                var mapping = localStateMappings[level];
                int microStateCount = mapping.GetMacroStateSize(macroState);
                int microState = relativeIndices[level];
                long stateOffset = stateOffsets[level];

                // For example, with offsets [1, 2, 6], moving level 1 from 1 to 2 subtracts 2 and
                // later adds 4.
                CurrentValue -= microState * stateOffset;
                PopGuide();

                for (int nextMicroState = microState + 1; nextMicroState < microStateCount; ++nextMicroState)
                {
                    int flatIndex = mapping.ToFlatIndex(macroState, nextMicroState);
                    if (CanPush(flatIndex))
                    {
                        PushGuide(flatIndex);
                        if (FollowLeftmostPath(level - 1))
                        {
                            relativeIndices[level] = nextMicroState;
                            indices[level] = flatIndex;
                            CurrentValue += nextMicroState * stateOffset;
                            return true;
                        }
                        PopGuide();
                    }
                }
            }

            // All contributions have been subtracted here, so CurrentValue is back at the start of
            // the macro state, and adding its size moves to the next one.
            CurrentValue += stateOffsets[localStateMappings.Length];
            return NextMacroState();
        }
    }
}
