/*
 * Guide that checks a transition's successor rather than the current state. Each pushed local
 * state is mapped through GetTargetState for the current component, and the result is checked
 * against and pushed onto the inner guide. The component counter moves down from the top component
 * with each Push and back up with each Pop, so calls must follow the walk's push and pop order.
 */
using WELSATRO.Analysis.PetriNet.DecisionDiagram;

namespace WELSATRO.Analysis.PetriNet.SymbolicStateSpace
{
    internal class TargetStateSymbolicStateSpaceIteratorGuide : ISymbolicStateSpaceIteratorGuide
    {
        private readonly IIndependentLocalStateTransitions independentLocalStateTransitions;
        private readonly int transitionId;
        private readonly ISymbolicStateSpaceIteratorGuide targetStateGuide;
        
        private int component;

        public TargetStateSymbolicStateSpaceIteratorGuide(
            IIndependentLocalStateTransitions independentLocalStateTransitions, 
            int transitionId,
            ISymbolicStateSpaceIteratorGuide targetStateGuide)
        {
            this.independentLocalStateTransitions = independentLocalStateTransitions;
            this.transitionId = transitionId;
            this.targetStateGuide = targetStateGuide;
        }

        public void Reset()
        {            
            // Example: with 3 components, Reset starts at component 2, and one Push moves it to 1.
            component = independentLocalStateTransitions.ComponentCount - 1;
            targetStateGuide.Reset();
        }

        public bool CanPush(int localState)
        {
            var targetState = independentLocalStateTransitions.GetTargetState(
                component, transitionId, localState);
            return targetState != -1 && targetStateGuide.CanPush(targetState);
        }

        public void Push(int localState)
        {
            var targetState = independentLocalStateTransitions.GetTargetState(
                component, transitionId, localState);

            targetStateGuide.Push(targetState);
            component--;
        }

        public void Pop()
        {
            component++;
            targetStateGuide.Pop();
        }
    }
}
