/*
 * Clear contract acting on a whole vector, returning nothing.
 */
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {

    public interface IVectorClearOperation<T> {

        void Invoke(IVector<T> @base);

    }

}
