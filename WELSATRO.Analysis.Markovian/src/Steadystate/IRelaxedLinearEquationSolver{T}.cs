/*
 * Extends the linear equation solver contract with one more input, Relaxation, typed like the
 * solver's elements.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Markovian.Steadystate
{
    public interface IRelaxedLinearEquationSolver<T> : ILinearEquationSolver<T>
    {
        [Input]
        T Relaxation { get; set; }
    }
}
