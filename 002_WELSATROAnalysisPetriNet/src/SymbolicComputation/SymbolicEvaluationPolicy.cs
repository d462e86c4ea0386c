namespace WELSATRO.Analysis.PetriNet.SymbolicComputation
{
    public enum SymbolicEvaluationPolicy
    {
        /// <summary>
        /// Ordered from no symbolic evaluation up to aggressive evaluation.
        /// </summary>
        None,
        Minimal,
        Normal,
        Aggressive
    }
}
