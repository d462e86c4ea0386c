/*
 * Guide that places no limit on a walk: CanPush always allows the step and the other calls do
 * nothing, so it keeps no state.
 */
namespace WELSATRO.Analysis.PetriNet.SymbolicStateSpace
{
    internal class UnrestrictedSymbolicStateSpaceIteratorGuide : ISymbolicStateSpaceIteratorGuide
    {
        public void Reset()
        {
        }

        public bool CanPush(int localState)
        {
            return true;
        }

        public void Push(int localState)
        {
        }

        public void Pop()
        {
        }
    }
}
