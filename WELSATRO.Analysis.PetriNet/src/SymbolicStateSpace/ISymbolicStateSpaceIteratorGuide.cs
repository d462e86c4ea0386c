/*
 * Stack-style hooks: CanPush tests a local state before Push; Pop and Reset take no argument.
 */
namespace WELSATRO.Analysis.PetriNet.SymbolicStateSpace
{
    public interface ISymbolicStateSpaceIteratorGuide
    {
        void Reset();
        bool CanPush(int localState);
        void Push(int localState);
        void Pop();
    }
}
