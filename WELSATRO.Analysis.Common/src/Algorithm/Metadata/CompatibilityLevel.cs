namespace WELSATRO.Analysis.Common.Algorithm.Metadata {

    /// <summary>
    /// Tells whether a compatible vector is meant as an operand of the matrix or as the target that
    /// receives a result. Strict asks for an exact match of the sizes.
    /// </summary>
    public enum CompatibilityLevel {
        Operand,
        Target,
        Strict
    }

}
