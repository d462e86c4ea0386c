/*
 * Returns the sum of all elements of a vector.
 */
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {
    public interface IVectorSumElementsOperation<T> {

        T Invoke(IVector<T> @base);

    }

}
