/*
 * Multiplies the operand vector from the right with the base matrix into a target.
 */
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {

    public interface IVectorMatrixMultiplyFromRightOperation<T> {

        void Invoke(IMatrix<T> @base, IVector<T> operand, IVector<T> target);

    }

}
