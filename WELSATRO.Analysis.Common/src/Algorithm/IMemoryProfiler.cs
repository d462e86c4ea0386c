/*
 * Profiler hook with an activity flag and a labelled memory dump.
 */
namespace WELSATRO.Analysis.Common.Algorithm {
    public interface IMemoryProfiler {

        bool IsActive { get; }

        void DumpMemory(string label);

    }
}
