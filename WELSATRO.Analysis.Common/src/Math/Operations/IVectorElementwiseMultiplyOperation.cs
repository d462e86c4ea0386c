/*
 * Elementwise multiply contract: base and operand vectors written into a target, unscaled.
 */
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {

    public interface IVectorElementwiseMultiplyOperation<T> {

        void Invoke(IVector<T> @base, IVector<T> operand, IVector<T> target);

    }

}
