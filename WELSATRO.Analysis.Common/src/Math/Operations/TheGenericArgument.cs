namespace WELSATRO.Analysis.Common.Math.Operations {

    /// <summary>
    /// Stands for the element type T of an operation in the operation attributes.
    /// </summary>
    public sealed class TheGenericArgument {
    }

}
