/*
 * Elementwise multiply-and-accumulate contract: base and operand vectors, a target vector and a
 * scale factor.
 */
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations {

    public interface IVectorAccumulateElementwiseMultiplyOperation<T> {

        void Invoke(IVector<T> @base, IVector<T> operand, IVector<T> target, double scaleFactor);

    }

}
