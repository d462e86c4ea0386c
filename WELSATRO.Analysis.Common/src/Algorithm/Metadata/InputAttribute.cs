/*
 * Marks a property as an input; MutableDataRequested flags a request for data it may change.
 */
namespace WELSATRO.Analysis.Common.Algorithm.Metadata
{
    public sealed class InputAttribute : AlgorithmInterfaceAttribute
    {
        public bool MutableDataRequested { get; set; }

        public InputAttribute() { }
    }
}
