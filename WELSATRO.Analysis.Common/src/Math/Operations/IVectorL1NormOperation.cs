/*
 * Returns the L1 norm of a vector as the element type.
 */
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {

    public interface IVectorL1NormOperation<T> {

        T Invoke(IVector<T> @base);

    }

}
