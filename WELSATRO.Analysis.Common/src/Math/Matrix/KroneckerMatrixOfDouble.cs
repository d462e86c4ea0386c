/*
 * Gives the element-wise rule for a Kronecker product of double matrices. Each entry is the
 * product of one entry from each factor, found by breaking the row and column indexes down against
 * the factor sizes.
 */
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    /// <summary>
    ///     Kronecker matrix of double numbers
    /// </summary>
    internal sealed class KroneckerMatrixOfDouble : KroneckerMatrix<double>
    {
        #region Constructor

        public KroneckerMatrixOfDouble(OperationContext operationContext, IEnumerable<IMatrix<double>> factors)
            : base(operationContext, factors)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets the element at the specified indexes
        /// </summary>
        /// <param name="rowIndex">Zero-based row index</param>
        /// <param name="columnIndex">Zero-based column index</param>
        public override double this[long rowIndex, long columnIndex]
        {
            get
            {
                var result = 1.0;
                // Walks the factors from last to first. At each step the remainder gives the index
                // inside the current factor, and the quotient is passed on to the next factor.
                // With a 2×2 factor A and a 3×3 factor B, entry (4, 5) uses B[1, 2], then A[1, 1].
                foreach (var factor in Factors.Reverse())
                {
                    var i = rowIndex % factor.Rows;
                    var j = columnIndex % factor.Columns;
                    result *= factor[i, j];
                    rowIndex /= factor.Rows;
                    columnIndex /= factor.Columns;
                }
                return result;
            }
            set { throw new OperationNotSupportedException(); }
        }

        #endregion
    }
}
