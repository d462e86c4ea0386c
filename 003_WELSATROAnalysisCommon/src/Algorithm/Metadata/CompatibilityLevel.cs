namespace WELSATRO.Analysis.Common.Algorithm.Metadata {

    /// <summary>
    /// Tells whether a compatible vector is meant as an operand of the matrix or as the target that
    /// receives a result.
    /// </summary>
    public enum CompatibilityLevel {
        Operand,
        Target
    }

}
