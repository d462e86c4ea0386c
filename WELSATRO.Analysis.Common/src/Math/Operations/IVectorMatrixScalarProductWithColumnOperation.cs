/*
 * Returns the scalar product of the operand vector with one column of the base matrix.
 */
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {

    public interface IVectorMatrixScalarProductWithColumnOperation<T> {

        T Invoke(IMatrix<T> @base, IVector<T> operand, long columnIndex);

    }

}
