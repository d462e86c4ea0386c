/*
 * Reads elements of a Kronecker product of EFloat factors by splitting each index into one
 * position per factor; writes throw.
 */
namespace WELSATRO.Analysis.Common.Math.Matrix
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using WELSATRO.Analysis.Common.Math.Exceptions;
    using WELSATRO.Analysis.Common.Math.Operations;

    using PeterO.Numbers;

    internal class KroneckerMatrixOfHighPrecision : KroneckerMatrix<EFloat>
    {
        public KroneckerMatrixOfHighPrecision(OperationContext operationContext, IEnumerable<IMatrix<EFloat>> factors)
            : base(operationContext, factors)
        {
        }

        public override EFloat this[long rowIndex, long columnIndex]
        {
            get
            {
                EFloat result = EFloat.One;

                // Walking the factors in reverse makes the last factor vary fastest. For factors A
                // (2 by 2) and B (3 by 3), element (4, 5) takes B(1, 2), then divides to (1, 1)
                // and takes A(1, 1). With no factors the result stays One.
                foreach (var matrix in Enumerable.Reverse<IMatrix<EFloat>>(this.Factors))
                {
                    long index1 = rowIndex % matrix.Rows;
                    long index2 = columnIndex % matrix.Columns;

                    result = result.Multiply(matrix[index1, index2], Precision.Context);

                    rowIndex /= matrix.Rows;
                    columnIndex /= matrix.Columns;
                }

                return result;
            }

            set
            {
                throw new OperationNotSupportedException();
            }
        }
    }
}
