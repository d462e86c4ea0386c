/*
 * Computes the scalar product of a vector with one column of a Kronecker matrix over EFloat,
 * rounding every multiply and add with the given EContext. The vector products themselves are
 * inherited from the sequential Kronecker operations. The column index is split into one column
 * per factor, and a recursion sums over each factor's rows to build the row index used to read the
 * vector.
 */
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    class SequentialKroneckerMatrixOperationsOfHighPrecision : SequentialKroneckerMatrixOperations<EFloat>, IVectorMatrixScalarProductWithColumnOperation<EFloat>
    {
        private readonly EContext context;

        public SequentialKroneckerMatrixOperationsOfHighPrecision(EContext context)
        {
            this.context = context;
        }

        EFloat IVectorMatrixScalarProductWithColumnOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, long columnIndex)
        {
            var matrix = (KroneckerMatrix<EFloat>)@base;
            return RecursiveScalarProduct(matrix, columnIndex, operand, 0, 0, matrix.Columns);
        }

        /// <summary>
        /// columnStride is the product of the column counts of the factors from factorIndex onward,
        /// and dividing it by this factor's columns yields this factor's digit of columnIndex. For
        /// factors 2x3 and 4x5 and column 7, the digits are 1 and 2. globalOffset builds the row
        /// index in mixed radix of the row counts and is read from the vector once all factors are
        /// used.
        /// </summary>
        private EFloat RecursiveScalarProduct(IKroneckerMatrix<EFloat> matrix, long columnIndex, IVector<EFloat> vector, int factorIndex, long globalOffset, long columnStride)
        {
            while (true)
            {
                if (factorIndex >= matrix.Factors.Count)
                {
                    return vector[globalOffset];
                }
                var factor = matrix.Factors[factorIndex];
                columnStride /= factor.Columns;

                var localColumn = columnIndex / columnStride;
                var remainingColumn = columnIndex % columnStride;
                var newOffset = globalOffset * factor.Rows;

                // An identity factor contributes only the row equal to localColumn, with weight 1,
                // so the loop moves to the next factor instead of recursing.
                if (factor.IsIdentity)
                {
                    columnIndex = remainingColumn;
                    factorIndex = factorIndex + 1;
                    globalOffset = newOffset + localColumn;
                    continue;
                }

                var result = EFloat.Zero;
                var sparseFactor = factor as ISparseMatrix<EFloat>;
                if (sparseFactor == null)
                {
                    for (var row = 0L; row < factor.Rows; row++)
                    {
                        var temp = RecursiveScalarProduct(matrix, remainingColumn, vector, factorIndex + 1,
                            newOffset + row, columnStride);
                        result = result.Add(factor[row, localColumn].Multiply(temp, context), context);
                    }
                    return result;
                }
                // Sparse factors visit only the stored nonzeros of the column, where the key is
                // the row and the value is the entry; a column with no nonzeros yields zero.
                var nonzeroCount = sparseFactor.GetNonzeroCount(localColumn);
                for (var nonzeroIndex = 0; nonzeroIndex < nonzeroCount; nonzeroIndex++)
                {
                    var el = sparseFactor.GetNonzeroElement(localColumn, nonzeroIndex);
                    var temp = RecursiveScalarProduct(matrix, remainingColumn, vector, factorIndex + 1,
                        newOffset + el.Key, columnStride);
                    result = result.Add(el.Value.Multiply(temp, context), context);
                }
                return result;
            }
        }
    }
}
