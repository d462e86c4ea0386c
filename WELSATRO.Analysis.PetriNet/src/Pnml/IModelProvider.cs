/*
 * Supplies a Petri net and string partitions, matching SymbolicStateSpaceExplorationAlgorithm's
 * two inputs.
 */
namespace WELSATRO.Analysis.PetriNet.Pnml
{
    public interface IModelProvider
    {
        PetriNetBase.PetriNet GetPetriNet();
        string[][] GetPartitions();
    }
}
