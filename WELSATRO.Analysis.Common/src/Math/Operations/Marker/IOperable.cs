/*
 * Marker telling whether an operand supports being split into blocks.
 */
namespace WELSATRO.Analysis.Common.Math.Operations.Marker {
    
    public interface IOperable {

        bool SplitSupported { get; }

    }

}
