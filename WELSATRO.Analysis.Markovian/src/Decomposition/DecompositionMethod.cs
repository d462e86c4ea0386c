namespace WELSATRO.Analysis.Markovian.Decomposition
{
    public enum DecompositionMethod
    {
        /// <summary>
        /// L_ii = 1 and the diagonal belongs to matrix U
        /// </summary>
        Doolittle = 0,
        
        /// <summary>
        /// U_ii = 1 and the diagonal belongs to matrix L
        /// </summary>
        Crout
    }
}
