/*
 * Wraps another guide and writes each call to the console before passing it on, so a walk can be
 * traced step by step. CanPush prints its argument and then the inner guide's answer on the same
 * line, for example "CanPush 3: True".
 */
using System;

namespace WELSATRO.Analysis.PetriNet.SymbolicStateSpace
{
    internal class DebugSymbolicStateSpaceIteratorGuide : ISymbolicStateSpaceIteratorGuide
    {
        private readonly ISymbolicStateSpaceIteratorGuide inner;

        public DebugSymbolicStateSpaceIteratorGuide(ISymbolicStateSpaceIteratorGuide inner)
        {
            this.inner = inner;
        }

        public void Reset()
        {
            Console.WriteLine("Reset");
            inner.Reset();
        }

        public bool CanPush(int localState)
        {
            Console.Write("CanPush {0}: ", localState);
            var r = inner.CanPush(localState);
            Console.WriteLine(r);

            return r;
        }

        public void Push(int localState)
        {
            Console.WriteLine("Push {0}", localState);
            inner.Push(localState);
        }

        public void Pop()
        {
            Console.WriteLine("Pop");
            inner.Pop();
        }
    }
}
