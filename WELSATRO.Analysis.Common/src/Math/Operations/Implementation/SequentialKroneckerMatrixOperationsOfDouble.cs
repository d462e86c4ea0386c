/*
 * Computes the scalar product of a vector with one column of a Kronecker-product matrix without
 * building the full matrix. It walks the factors from first to last, and each factor takes its
 * share of the column index and extends a row offset. Identity factors are stepped through in a
 * loop without branching. Other factors branch over their rows, or over the nonzeros of the chosen
 * column if they are sparse, recursing into the remaining factors. Past the last factor, the
 * accumulated offset indexes the vector directly.
 */
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation {

    public sealed class SequentialKroneckerMatrixOperationsOfDouble : SequentialKroneckerMatrixOperations<double>,
                                                                       IVectorMatrixScalarProductWithColumnOperation<double> {

        #region IVectorMatrixScalarProductWithColumnOperation implementation

        double IVectorMatrixScalarProductWithColumnOperation<double>.Invoke(IMatrix<double> @base,
                                                                             IVector<double> operand,
                                                                             long columnIndex) {
            // The starting stride is the full column count; each factor then divides it down.
            var matrix = (KroneckerMatrix<double>)@base;
            return RecursiveScalarProduct(matrix, columnIndex, operand, 0, 0, matrix.Columns);
        }

        /// <summary>
        /// factorIndex is the next factor to process, globalOffset is the row offset built from the
        /// earlier factors, and columnStride enters as the column span of the factors from
        /// factorIndex onward. The divisions are exact only if the matrix's column count equals the
        /// product of its factors' column counts.
        /// </summary>
        private static double RecursiveScalarProduct(IKroneckerMatrix<double> matrix, long columnIndex,
                                                      IVector<double> vector, int factorIndex, long globalOffset,
                                                      long columnStride) {

            while (true) {
                if (factorIndex >= matrix.Factors.Count) {
                    // With every factor consumed, globalOffset is the full row index of one
                    // nonzero pattern entry, so the vector entry itself is returned.
                    return vector[globalOffset];
                }
                IMatrix<double> factor = matrix.Factors[factorIndex];
                // Example with factor column counts 3 and 4 (12 columns) and columnIndex 7: the
                // first factor gets stride 12 / 3 = 4, local column 7 / 4 = 1 and remainder 3; the
                // second factor gets stride 4 / 4 = 1, local column 3 and remainder 0.
                columnStride /= factor.Columns;
                long columnIndex1 = columnIndex / columnStride;
                long columnIndex2 = columnIndex % columnStride;
                // Rows compose the same way: with factor row counts 2 and 5, row r1 of the first
                // factor and row r2 of the second give global row r1 * 5 + r2.
                long globalRowBase = globalOffset * factor.Rows;
                // An identity factor has a single 1 at row columnIndex1 of this column, so no sum
                // is needed; the loop continues with that row as the offset instead of recursing.
                if (!factor.IsIdentity) {
                    double result = 0.0;
                    var sparseFactor = factor as ISparseMatrix<double>;
                    if (sparseFactor == null) {
                        // A dense factor visits every row of the column, zeros included, with one
                        // recursive call each.
                        for (long i = 0; i < factor.Rows; i++) {
                            double y = RecursiveScalarProduct(matrix, columnIndex2, vector, factorIndex + 1,
                                                               globalRowBase + i, columnStride);
                            result += factor[i, columnIndex1] * y;
                        }
                    }
                    else {
                        // A sparse factor visits only the stored nonzeros of column columnIndex1,
                        // and each pair's Key is the factor's row.
                        int nonzeroCount = sparseFactor.GetNonzeroCount(columnIndex1);
                        for (int j = 0; j < nonzeroCount; j++) {
                            var pair = sparseFactor.GetNonzeroElement(columnIndex1, j);
                            double y = RecursiveScalarProduct(matrix, columnIndex2, vector, factorIndex + 1,
                                                               globalRowBase + pair.Key, columnStride);
                            result += pair.Value * y;
                        }
                    }
                    return result;
                }
                columnIndex = columnIndex2;
                factorIndex++;
                globalOffset = globalRowBase + columnIndex1;
            }
        }

        #endregion
    }
}
