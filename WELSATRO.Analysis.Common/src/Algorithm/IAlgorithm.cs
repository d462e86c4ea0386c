/*
 * Runnable algorithm contract: a progress reporter and cancellation token marked as dependencies,
 * plus one Execute entry point.
 */
using System.Threading;
using WELSATRO.Analysis.Common.Algorithm.Metadata;

namespace WELSATRO.Analysis.Common.Algorithm {

    public interface IAlgorithm {

        [Dependency]
        IProgressReporter ProgressReporter { get; set; }

        [Dependency]
        CancellationToken CancellationToken { get; set; }

        void Execute();

    }

}
