/*
 * Internal solver contract adding an optional tolerance and iteration limit, null meaning unset,
 * and a convergence-required flag.
 */
using WELSATRO.Analysis.Common.Algorithm.Metadata;

namespace WELSATRO.Analysis.Common.Algorithm {

    internal interface IIterativeSolver: IAlgorithm {

        [Input]
        [Optional]
        double? Tolerance { get; set; }

        [Input]
        [Optional]
        long? MaxIterations { get; set; }

        [Input]
        bool ConvergenceRequired { get; set; }

    }
}
