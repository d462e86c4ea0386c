/*
 * Two-way lookup between element ids and their int indices.
 */
namespace WELSATRO.Analysis.PetriNet.SymbolicStateSpace
{
    public interface INamedElements
    {
        int this[string elementId] { get; }
        string this[int elementIndex] { get; }
    }
}
