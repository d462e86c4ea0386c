/*
 * Gives the scalar product of a vector with one column of a high-precision normalized linear
 * system wrapper. The last column goes through the shared summing helper, and every other column
 * is passed on to the wrapped OriginalMatrix.
 */
using System;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    public class NormalizedLinearSystemScalarProductWithColumnOperationOfHighPrecision :
        IVectorMatrixScalarProductWithColumnOperation<EFloat>
    {
        private readonly EContext context;

        public NormalizedLinearSystemScalarProductWithColumnOperationOfHighPrecision(EContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Only columnIndex Columns - 1 takes the sum path. Example: with 4 columns, index 3 sums
        /// the operand and indices 0 to 2 go to OriginalMatrix.
        /// </summary>
        public EFloat Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, long columnIndex)
        {
            var data = (NormalizedLinearSystemWrapperOfHighPrecision)@base;

            if (columnIndex == @base.Columns - 1)
                return NormalizedLinearSystemOperationsOfHighPrecision.ScalarProductWithLastColumn(
                    data.IsStrict,
                    operand, context);
            else
                return data.OriginalMatrix.ScalarProductWithColumn(columnIndex, operand);
        }
    }
}
