/*
 * Add contract: base and operand matrices, a target matrix and a scale factor.
 */
using WELSATRO.Analysis.Common.Math.Matrix;

namespace WELSATRO.Analysis.Common.Math.Operations {
    public interface IMatrixAddOperation<T> {

        void Invoke(IMatrix<T> @base, IMatrix<T> operand, IMatrix<T> target, double scaleFactor);

    }

}
