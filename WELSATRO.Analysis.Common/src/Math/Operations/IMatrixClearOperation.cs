/*
 * Clear contract acting on a single matrix, returning nothing.
 */
using WELSATRO.Analysis.Common.Math.Matrix;

namespace WELSATRO.Analysis.Common.Math.Operations {
    public interface IMatrixClearOperation<T> {

        void Invoke(IMatrix<T> @base);

    }

}
