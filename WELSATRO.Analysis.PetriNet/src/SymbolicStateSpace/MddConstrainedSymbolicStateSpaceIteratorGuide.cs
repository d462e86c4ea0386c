/*
 * Restricts a walk to paths of an MDD, keeping the nodes reached so far on a stack that starts at
 * root. CanPush accepts a local state only when the top node's child for it exists and is not
 * terminal zero. Push descends to that child, and Pop returns to the parent.
 */
using System.Collections.Generic;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;

namespace WELSATRO.Analysis.PetriNet.SymbolicStateSpace
{
    internal class MddConstrainedSymbolicStateSpaceIteratorGuide : ISymbolicStateSpaceIteratorGuide
    {
        private readonly DDNode<MDDEdge> root;
        private readonly Stack<DDNode<MDDEdge>> stack = new Stack<DDNode<MDDEdge>>();
        private readonly DDNode<MDDEdge> terminalZero;

        public MddConstrainedSymbolicStateSpaceIteratorGuide(MDDGraph graph, DDNode<MDDEdge> root)
        {
            this.root = root;
            terminalZero = graph.TerminalMddLevel.TerminalZero;
        }

        public void Reset()
        {
            stack.Clear();
            // Reset must run before the other calls, since they peek at the stack.
            stack.Push(root);
        }

        public bool CanPush(int localState)
        {
            var node = stack.Peek()[localState].Node;

            return node != null && node != terminalZero;
        }

        public void Push(int localState)
        {
            stack.Push(stack.Peek()[localState].Node);
        }

        public void Pop()
        {
            stack.Pop();
        }
    }
}
