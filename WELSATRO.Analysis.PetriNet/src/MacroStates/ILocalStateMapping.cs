/*
 * Converts between flat local-state indices and (macro state, relative index) pairs;
 * MddMacroStateFinder treats relative index 0 as the representative.
 */
namespace WELSATRO.Analysis.PetriNet.MacroStates
{
    public interface ILocalStateMapping
    {
        int MicroStateCount { get; }
        int MacroStateCount { get; }

        bool ToPartitionedIndex(int flatState, out int localMacroState, out int relativeMicroState);
        int ToFlatIndex(int localMacroState, int relativeMicroState);

        int GetMacroStateSize(int localMacroState);
    }
}
