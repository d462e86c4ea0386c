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
        Aggressive,

        // The names the symbolic classes use, each for the level it plays: reducing the final
        // results only, also the diagonal entries or partial sums, and every entry at every step.
        Simplify = Minimal,
        FinalReduction = Minimal,
        Once = Minimal,
        ExtraReductions = Minimal,
        SimplifyCheck = Normal,
        PreliminaryReduction = Normal,
        Eagerly = Normal,
        ReduceDiagonalExpressions = Normal,
        ReduceExpressions = Normal,
        TakeCarePartial = Normal,
        SimplifyCheckFast = Aggressive,
        AllowTotalExplosion = Aggressive,
        Maximum = Aggressive,
        ReduceAllExpressions = Aggressive,
        ReduceResults = Aggressive,
        TakeCareComputation = Aggressive
    }
}
