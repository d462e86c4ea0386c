using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Algorithm.Metadata;

namespace WELSATRO.Analysis.Markovian.Steadystate
{
    /// <summary>
    /// Interface for relaxed linear equation solvers.
    /// </summary>
    public interface IRelaxedLinearEquationSolver : ILinearEquationSolver
    {
        /// <summary>
        /// Gets or sets the relaxation parameter.
        /// </summary>
        [Input]
        double Relaxation
        {
            // Each new iterate mixes the previous value with the freshly computed one, weighted by
            // this factor, so a value of 1 leaves the plain update unchanged.
            get;
            set;
        }
    }
}
