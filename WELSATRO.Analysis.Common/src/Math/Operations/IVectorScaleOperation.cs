/*
 * Scale contract: a base vector, a target vector and a scale factor.
 */
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {

    public interface IVectorScaleOperation<T> {

        void Invoke(IVector<T> @base, IVector<T> target, double scaleFactor);

    }

}
