namespace WELSATRO.Analysis.Common.Math.Operations.Marker {

    /// <summary>
    /// An operable object whose elements are of type T.
    /// </summary>
    public interface IOperable<T> : IOperable {
    }

    /// <summary>
    /// An operable object made of blocks.
    /// </summary>
    public interface IBlockOperable : IOperable {
    }

    /// <summary>
    /// A block object that the operation configurations route to the block operations.
    /// </summary>
    public interface IBlockPreferredOperable : IBlockOperable {
    }

    /// <summary>
    /// A split wrapper that the operation configurations unwrap before operating.
    /// </summary>
    public interface IOperableSplitWrapper : IOperable {
    }

}
