/*
 * Base for symbolic state-space iterators that start lazily. The first MoveNext resets the
 * iterator and its guide, marks it started and calls DoStart; later calls go to DoMoveNext.
 * Subclasses fill indices, one slot per level of the given height, and consult the shared guide
 * through CanPush, PushGuide and PopGuide as they descend and backtrack.
 */
using System;
using System.Collections.Generic;

namespace WELSATRO.Analysis.PetriNet.SymbolicStateSpace
{
    internal abstract class AbstracSymbolicStateSpaceIterator : ISymbolicStateSpaceIterator
    {
        private bool started;
        protected readonly int[] indices;
        private readonly ISymbolicStateSpaceIteratorGuide guide;
        private long currentValue;

        protected AbstracSymbolicStateSpaceIterator(int height, ISymbolicStateSpaceIteratorGuide guide)
        {
            this.guide = guide;
            indices = new int[height];
            // Stays -1 until the first Start; Reset, which Start calls, sets it to 0 before
            // DoStart runs.
            currentValue = -1;
        }

        public IReadOnlyList<int> Indices
        {
            get
            {
                if (!started) throw new NotSupportedException("Iteration is not started yet");
                return indices;
            }
        }

        public long CurrentValue
        {
            get
            {
                if (!started) throw new NotSupportedException("Iteration is not started yet");
                return currentValue;
            }
            set { currentValue = value; }
        }

        public bool MoveNext()
        {
            if (!started) return Start();
            return DoMoveNext();
        }

        public void Reset()
        {
            // Clearing started makes the next MoveNext call Start again, which also resets the
            // guide.
            started = false;
            currentValue = 0;
        }

        protected abstract bool DoStart();
        protected abstract bool DoMoveNext();

        protected bool CanPush(int localState)
        {
            return guide.CanPush(localState);
        }

        protected void PushGuide(int localState)
        {
            guide.Push(localState);
        }

        protected void PopGuide()
        {
            guide.Pop();
        }

        private bool Start()
        {
            Reset();
            guide.Reset();
            started = true;
            return DoStart();
        }
    }
}
