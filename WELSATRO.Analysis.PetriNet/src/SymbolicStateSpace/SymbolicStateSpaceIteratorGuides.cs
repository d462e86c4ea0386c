/*
 * Factory for the guides that steer state-space iterators, exposing the internal guide classes
 * only as ISymbolicStateSpaceIteratorGuide. Guides can be stacked, for example Composit of an
 * MddConstrained guide and TransitionIsEnabled, or wrapped in Noisy for tracing.
 */
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;

namespace WELSATRO.Analysis.PetriNet.SymbolicStateSpace
{
    public static class SymbolicStateSpaceIteratorGuides
    {
        
        /// <summary>
        /// A single shared instance suffices because this guide keeps no state.
        /// </summary>
        private static readonly ISymbolicStateSpaceIteratorGuide UnrestrictedSingleton
            = new UnrestrictedSymbolicStateSpaceIteratorGuide();

        public static ISymbolicStateSpaceIteratorGuide Unrestricted()
        {
            return UnrestrictedSingleton;
        }

        public static ISymbolicStateSpaceIteratorGuide Noisy(ISymbolicStateSpaceIteratorGuide inner)
        {
            return new DebugSymbolicStateSpaceIteratorGuide(inner);
        }

        public static ISymbolicStateSpaceIteratorGuide MddConstrained(MDDGraph mddGraph, DDNode<MDDEdge> mddRoot)
        {
            return new MddConstrainedSymbolicStateSpaceIteratorGuide(mddGraph, mddRoot);
        }

        public static ISymbolicStateSpaceIteratorGuide Composit(params ISymbolicStateSpaceIteratorGuide[] guides)
        {
            return new CompositSymbolicStateSpaceIteratorGuide(guides);
        }


        public static ISymbolicStateSpaceIteratorGuide TransitionIsEnabled(
            IIndependentLocalStateTransitions independentLocalStateTransitions,
            int transitionId)
        {
            // With no limit on target states, this accepts exactly the paths where the transition
            // has a target local state in every component visited.
            return TargetState(independentLocalStateTransitions, transitionId, Unrestricted());
        }

        public static ISymbolicStateSpaceIteratorGuide TargetState(
            IIndependentLocalStateTransitions independentLocalStateTransitions,
            int transitionId,
            ISymbolicStateSpaceIteratorGuide targetStateGuide
            )
        {
            // Each pushed local state is mapped to the transition's target before it reaches
            // targetStateGuide, so that guide constrains successor states.
            return new TargetStateSymbolicStateSpaceIteratorGuide(independentLocalStateTransitions, transitionId, targetStateGuide);
        }
    }
}
