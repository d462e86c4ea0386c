/*
 * Exposes per-transition values of type T and a relevance check, each addressable by string id or
 * index.
 */
namespace WELSATRO.Analysis.PetriNet.GeneratorComposer
{
    public interface ITransitionRateProvider<T>
    {
        int NumberOfTransitions { get; }
        T this[string transitionId] { get; }
        T this[int transitionIndex] { get; }
        bool IsTransitionRelevant(string transitionId);
        bool IsTransitionRelevant(int transitionIndex);
    }
}
