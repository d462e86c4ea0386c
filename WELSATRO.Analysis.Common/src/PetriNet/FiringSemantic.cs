/*
 * Whether a transition fires as a finite server or an infinite server.
 */
namespace WELSATRO.Analysis.Common.PetriNet {
    public enum FiringSemantic {
        FiniteServer, 
        InfiniteServer
    }
}
