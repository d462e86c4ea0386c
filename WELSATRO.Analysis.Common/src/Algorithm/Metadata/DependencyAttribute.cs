/*
 * Marks a property as a dependency; it carries no data of its own.
 */
namespace WELSATRO.Analysis.Common.Algorithm.Metadata
{
    public sealed class DependencyAttribute : AlgorithmInterfaceAttribute
    {
        public DependencyAttribute()
        {
        }
    }
}
