/*
 * Computes each element of a weighted sum of double matrices when it is asked for, as the sum of
 * weight times entry over all terms. The terms and the diagonal term index come from the generic
 * base class. The combined matrix is read-only through its indexer.
 */
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    /// <summary>
    ///     Linear combination of matrices with a scalar weight
    /// </summary>
    internal class DoubleLinearCombinationMatrix : LinearCombinationMatrix<double>
    {
        #region Constructors

        public DoubleLinearCombinationMatrix(OperationContext operationContext, long rows, long columns)
            : base(operationContext, rows, columns)
        {
        }

        public DoubleLinearCombinationMatrix(OperationContext operationContext, long rows, long columns,
                                             IEnumerable<IWeightedMatrix<double>> matrices)
            : base(operationContext, rows, columns, matrices)
        {
        }

        #endregion

        #region Methods

        public override double this[long rowIndex, long columnIndex]
        {
            get
            {
                // When IndexOfDiagonal names a term, a diagonal entry is that term's weighted
                // entry alone. The entries of the other terms at that position are not added.
                if (IndexOfDiagonal >= 0 && rowIndex == columnIndex)
                {
                    var diagonal = Terms[IndexOfDiagonal];
                    return diagonal.Matrix[rowIndex, columnIndex] * diagonal.Weight;
                }
                // With terms of weight 2 and 3 whose entries here are 1 and 4, the result is 2·1 +
                // 3·4 = 14. With no terms it is 0.0.
                var value = 0.0;
                for (var i = 0; i < Terms.Count; i++)
                {
                    var matrix = Terms[i];
                    value += matrix.Weight * matrix.Matrix[rowIndex, columnIndex];
                }
                return value;
            }
            set { throw new OperationNotSupportedException(); }
        }

        #endregion
    }
}
