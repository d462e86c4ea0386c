/*
 * Combines several guides so that a step is allowed only when every one of them allows it. Reset,
 * Push and Pop are forwarded to each guide in order, so their positions stay in step.
 */
using System.Collections.Generic;

namespace WELSATRO.Analysis.PetriNet.SymbolicStateSpace
{
    public class CompositSymbolicStateSpaceIteratorGuide : ISymbolicStateSpaceIteratorGuide
    {
        private readonly List<ISymbolicStateSpaceIteratorGuide> guides;

        public CompositSymbolicStateSpaceIteratorGuide(params ISymbolicStateSpaceIteratorGuide[] guides)
        {
            // Copies the params array, so later changes to it do not affect this guide.
            this.guides = new List<ISymbolicStateSpaceIteratorGuide>(guides);
        }

        public void Reset()
        {
            for (var i = 0; i < guides.Count; i++)
            {
                guides[i].Reset();
            }
        }

        public bool CanPush(int localState)
        {
            for (var i = 0; i < guides.Count; i++)
            {
                // Stops at the first refusal; with no guides, every push is allowed.
                if (!guides[i].CanPush(localState)) return false;
            }

            return true;
        }

        public void Push(int localState)
        {
            for (var i = 0; i < guides.Count; i++)
            {
                guides[i].Push(localState);
            }
        }

        public void Pop()
        {
            for (var i = 0; i < guides.Count; i++)
            {
                guides[i].Pop();
            }
        }
    }
}
