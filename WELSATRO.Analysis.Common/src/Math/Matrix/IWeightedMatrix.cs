/*
 * A matrix paired with a settable scalar weight.
 */
namespace WELSATRO.Analysis.Common.Math.Matrix {

    public interface IWeightedMatrix<T> {

        IMatrix<T> Matrix { get; }

        double Weight { get; set; }

    }

}
