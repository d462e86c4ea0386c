/*
 * Clears a vector given a length, the count of leading elements.
 */
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {

    public interface IVectorClearFirstNOperation<T> {

        void Invoke(IVector<T> @base, long length);

    }

}
