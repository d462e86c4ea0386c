/*
 * Runs sequential double operations on a sparse matrix whose nonzeros are read column by column as
 * pairs of row index (Key) and value. Left products compute one dot product per column and write
 * or add it into target at that column. Right products scatter each operand entry, multiplied by
 * its column's nonzeros, into target at their rows. The column scalar product reads a single
 * column, and matrix accumulate adds the nonzeros into a target matrix at the same row and column.
 * Clear empties each column through ClearColumn.
 */
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation {

    internal class SequentialSparseMatrixOperationsOfDouble : IVectorMatrixMultiplyFromLeftOperation<double>,
                                                               IVectorMatrixAccumulateMultiplyFromLeftOperation<double>,
                                                               IVectorMatrixMultiplyFromRightOperation<double>,
                                                               IVectorMatrixAccumulateMultiplyFromRightOperation<double>,
                                                               IVectorMatrixScalarProductWithColumnOperation<double>,
                                                               IMatrixAccumulateOperation<double>, IMatrixClearOperation<double> {

        /// <summary>
        /// Every one of the Columns target entries is overwritten, so no prior clear is needed;
        /// operand is indexed by row.
        /// </summary>
        void IVectorMatrixMultiplyFromLeftOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand,
                                                                    IVector<double> target) {

            var sparseBase = (ISparseMatrix<double>)@base;
            for (long i = 0; i < sparseBase.Columns; i++) {
                double sum = 0.0;
                int nonzeroCount = sparseBase.GetNonzeroCount(i);
                for (int j = 0; j < nonzeroCount; j++) {
                    var pair = sparseBase.GetNonzeroElement(i, j);
                    sum += (double)pair.Value * (double)operand[pair.Key];
                }
                target[i] = sum;
            }
        }

        void IVectorMatrixAccumulateMultiplyFromLeftOperation<double>.Invoke(IMatrix<double> @base,
                                                                              IVector<double> operand,
                                                                              IVector<double> target,
                                                                              double scaleFactor) {
            var sparseBase = (ISparseMatrix<double>)@base;
            for (long i = 0; i < sparseBase.Columns; i++) {
                double sum = 0.0;
                int nonzeroCount = sparseBase.GetNonzeroCount(i);
                for (int j = 0; j < nonzeroCount; j++) {
                    var pair = sparseBase.GetNonzeroElement(i, j);
                    sum += (double)pair.Value * (double)operand[pair.Key];
                }
                // The unscaled column sum is multiplied once by scaleFactor and added to the
                // existing entry.
                target[i] += sum * scaleFactor;
            }
        }

        /// <summary>
        /// The Rows target entries must be zeroed first because the accumulating pass only adds to
        /// rows that hold nonzeros, and rows without any must still end at zero.
        /// </summary>
        void IVectorMatrixMultiplyFromRightOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand,
                                                                     IVector<double> target) {

            target.Clear(@base.Rows);
            ((IVectorMatrixAccumulateMultiplyFromRightOperation<double>)this).Invoke(@base, operand, target, 1.0);
        }

        void IVectorMatrixAccumulateMultiplyFromRightOperation<double>.Invoke(IMatrix<double> @base,
                                                                               IVector<double> operand,
                                                                               IVector<double> target,
                                                                               double scaleFactor) {
            var sparseBase = (ISparseMatrix<double>)@base;
            // Multiplying by 1.0 is exact in IEEE doubles, so both branches give identical values;
            // the first branch simply skips one multiply per nonzero.
            if (scaleFactor == 1.0) {
                for (long i = 0; i < sparseBase.Columns; i++) {
                    // Each operand entry is read once per column and reused for all of that
                    // column's nonzeros.
                    double op = (double)operand[i];
                    int nonzeroCount = sparseBase.GetNonzeroCount(i);
                    for (int j = 0; j < nonzeroCount; j++) {
                        var pair = sparseBase.GetNonzeroElement(i, j);
                        // Example: column 2 with nonzeros a at row 0 and b at row 3, and
                        // operand[2] = 5, adds a * 5 to target[0] and b * 5 to target[3].
                        target[pair.Key] += (double)pair.Value * (double)op;
                    }
                }
            }
            else {
                for (long i = 0; i < sparseBase.Columns; i++) {
                    double op = (double)operand[i];
                    int nonzeroCount = sparseBase.GetNonzeroCount(i);
                    for (int j = 0; j < nonzeroCount; j++) {
                        var pair = sparseBase.GetNonzeroElement(i, j);
                        // The scale is applied per nonzero here, so each product is multiplied by
                        // scaleFactor before it is added.
                        target[pair.Key] += (double)pair.Value * (double)op * scaleFactor;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the sum of A[row, columnIndex] * operand[row] over the stored nonzeros of that
        /// column only; an empty column gives 0.
        /// </summary>
        double IVectorMatrixScalarProductWithColumnOperation<double>.Invoke(IMatrix<double> @base,
                                                                             IVector<double> operand,
                                                                             long columnIndex) {
            var sparseBase = (ISparseMatrix<double>)@base;
            double sum = 0.0;
            int nonzeroCount = sparseBase.GetNonzeroCount(columnIndex);
            for (int i = 0; i < nonzeroCount; i++) {
                var pair = sparseBase.GetNonzeroElement(columnIndex, i);
                sum += (double)pair.Value * (double)operand[pair.Key];
            }
            return sum;
        }

        void IMatrixAccumulateOperation<double>.Invoke(IMatrix<double> @base, IMatrix<double> target, double scaleFactor) {
            var sparseBase = (ISparseMatrix<double>)@base;
            if (scaleFactor == 1.0) {
                for (long i = 0; i < sparseBase.Columns; i++) {
                    int nonzeroCount = sparseBase.GetNonzeroCount(i);
                    for (int j = 0; j < nonzeroCount; j++) {
                        var elem = sparseBase.GetNonzeroElement(i, j);
                        target[elem.Key, i] += elem.Value;
                    }
                }
            }
            else {
                for (long i = 0; i < sparseBase.Columns; i++) {
                    int nonzeroCount = sparseBase.GetNonzeroCount(i);
                    for (int j = 0; j < nonzeroCount; j++) {
                        var elem = sparseBase.GetNonzeroElement(i, j);
                        target[elem.Key, i] += elem.Value * scaleFactor;
                    }
                }
            }
        }

        void IMatrixClearOperation<double>.Invoke(IMatrix<double> @base) {

            var sparseBase = (ISparseMatrix<double>)@base;
            // Clears each column in turn from column 0 to the last.
            for (long i = 0; i < sparseBase.Columns; i++) {
                sparseBase.ClearColumn(i);
            }
        }
    }
}
