/*
 * Memory profiler that does nothing: IsActive is false and DumpMemory ignores its label.
 */
namespace WELSATRO.Analysis.Common.Algorithm
{
    public class NullMemoryProfiler : IMemoryProfiler
    {
        public bool IsActive
        {
            get
            {
                return false;
            }
        }

        public void DumpMemory(string label)
        {
        }
    }
}
