/*
 * Presents a macro state space, together with one local state mapping per variable, as a space of
 * micro states. Its size is the sum, over every macro state, of the product of that state's local
 * micro state counts, computed once in the constructor. Iterators pair an unrestricted macro
 * iterator with the caller's guide, which acts on micro flat indices.
 */
using System;
using WELSATRO.Analysis.PetriNet.MacroStates;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using ZetaModelChecker.DecisionDiagrams.DD;

namespace WELSATRO.Analysis.PetriNet.DecisionDiagram
{
    public class MacroMicroSymbolicStateSpace : ISymbolicStateSpace
    {
        private readonly long size;
        private readonly ISymbolicStateSpace macroStateSpace;
        private readonly ILocalStateMapping[] localStateMappings; // ordered as variables in decision diagram

        public int VariableCount { get { return macroStateSpace.VariableCount; } }
        public long Size { get { return size; } }

        public MacroMicroSymbolicStateSpace(ISymbolicStateSpace macroStateSpace, ILocalStateMapping[] localStateMappings)
        {
            // CalculateSize indexes a mapping for each variable, so the counts are checked first.
            if (localStateMappings.Length != macroStateSpace.VariableCount)
                throw new ArgumentException("There must be a single local state mapping for each variable", "localStateMappings");
            this.macroStateSpace = macroStateSpace;
            this.localStateMappings = localStateMappings;
            size = CalculateSize();
        }

        private long CalculateSize()
        {
            long result = 0;
            var iterator = macroStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.Unrestricted());
            while (iterator.MoveNext())
            {
                // For example, a macro state with local counts 2 and 3 adds 6, and an empty macro
                // space gives a size of 0.
                long macroStateSize = 1;
                for (int variable = 0; variable < macroStateSpace.VariableCount; ++variable)
                    macroStateSize *= localStateMappings[variable].GetMacroStateSize(iterator.Indices[variable]);
                result += macroStateSize;
            }
            return result;
        }

        public ISymbolicStateSpaceIterator CreateIterator(ISymbolicStateSpaceIteratorGuide guide)
        {
            // The guide is passed only to the micro level, and the macro iterator stays
            // unrestricted.
            return new MacroMicroIterator(macroStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.Unrestricted()), localStateMappings, guide);
        }
    }
}
