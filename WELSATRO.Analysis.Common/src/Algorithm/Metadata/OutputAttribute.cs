/*
 * Marks a property as an output, with ReadOnly as an extra flag.
 */
namespace WELSATRO.Analysis.Common.Algorithm.Metadata
{
    public sealed class OutputAttribute : AlgorithmInterfaceAttribute
    {
        public bool ReadOnly { get; set; }

        public OutputAttribute()
        {
        }
    }
}
