/*
 * Computes the scalar product of a vector with one column of a linear-combination matrix in EFloat
 * arithmetic. For each term, the term matrix's column product is multiplied by the term's weight
 * and added to a running total. Both the multiply and the add round under the stored EContext, and
 * with no terms the result is zero.
 */
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation {

    internal class SequentialLinearCombinationMatrixScalarProductWithColumnOperationOfHighPrecision
                        : IVectorMatrixScalarProductWithColumnOperation<EFloat> {

        /// <summary>
        /// Sets the precision and rounding applied to each weighted multiply and each addition.
        /// </summary>
        private readonly EContext context;

        public SequentialLinearCombinationMatrixScalarProductWithColumnOperationOfHighPrecision(EContext context) {

            this.context = context;
        }

        public EFloat Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, long columnIndex) {
            var lcOp = (ILinearCombinationMatrix<EFloat>)@base;
            EFloat result = EFloat.Zero;
            var terms = lcOp.Terms;
            for (int i = 0; i < terms.Count; i++) {
                EFloat dotProduct = terms[i].Matrix.ScalarProductWithColumn(columnIndex, operand);
                // The weight is held as a double and converted to EFloat exactly before the
                // context-rounded multiply.
                result = result.Add(dotProduct.Multiply(EFloat.FromDouble(terms[i].Weight), context), context);
            }
            return result;
        }
    }
}
