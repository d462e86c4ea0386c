/*
 * Scale contract: a base matrix, a target matrix and a scale factor.
 */
using WELSATRO.Analysis.Common.Math.Matrix;

namespace WELSATRO.Analysis.Common.Math.Operations {

    public interface IMatrixScaleOperation<T> {

        void Invoke(IMatrix<T> @base, IMatrix<T> target, double scaleFactor);

    }

}
