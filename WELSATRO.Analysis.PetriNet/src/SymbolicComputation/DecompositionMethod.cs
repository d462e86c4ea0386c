namespace WELSATRO.Analysis.PetriNet.SymbolicComputation
{
    /// <summary>
    /// Picks which factor gets the invertible numbers on its diagonal.
    /// </summary>
    public enum DecompositionMethod
    {
        /// <summary>
        /// Doolittle decomposition, i.e., U has the invertible numbers on its diagonal.
        /// </summary>
        Doolittle,

        /// <summary>
        /// Crout decomposition, i.e., L has the invertible numbers on its diagonal
        /// </summary>
        Crout
    }
}
