/*
 * Reports the variable count and a long size, and creates iterators driven by a guide.
 */
namespace WELSATRO.Analysis.PetriNet.SymbolicStateSpace
{
    public interface ISymbolicStateSpace
    {
        int VariableCount { get; }
        long Size { get; }
        ISymbolicStateSpaceIterator CreateIterator(ISymbolicStateSpaceIteratorGuide guide);
    }
}
