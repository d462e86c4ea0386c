/*
 * Same shape as the left variant, for a vector multiplied from the right of the base matrix.
 */
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {

    public interface IVectorMatrixAccumulateMultiplyFromRightOperation<T> {

        void Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor);

    }

}
