/*
 * Contract for looking up transition rates by ID or by index, and for asking whether a
 * transition's rate counts.
 */
namespace WELSATRO.Analysis.PetriNet.GeneratorComposer
{
    public interface ITransitionRateProvider
    {
        int NumberOfTransitions { get; }

        double this[string transitionId] { get; }
        double this[int transitionIndex] { get; }

        bool IsTransitionRelevant(string transitionId);
        bool IsTransitionRelevant(int transitionIndex);
    }
}
