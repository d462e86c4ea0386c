/*
 * A read-only bit sequence: its Length is a long, but it is indexed by int.
 */
namespace WELSATRO.Analysis.PetriNet.MacroStates
{
    public interface IBitArray
    {
        long Length { get; }
        bool this[int index] { get; }
    }
}
