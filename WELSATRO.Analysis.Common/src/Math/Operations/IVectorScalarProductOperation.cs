/*
 * Returns the scalar product of two vectors as the element type.
 */
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {

    public interface IVectorScalarProductOperation<T> {

        T Invoke(IVector<T> @base, IVector<T> operand);

    }

}
