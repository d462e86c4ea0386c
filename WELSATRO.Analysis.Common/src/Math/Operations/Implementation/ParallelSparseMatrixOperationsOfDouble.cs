/*
 * Computes vector-times-matrix products with the vector on the left for a sparse double matrix
 * whose nonzeros are read column by column. The columns are cut into fixed-size blocks, and
 * ParallelUtil.For is given one callback per block. Each column i produces one target entry: the
 * dot product of that column's nonzeros with the operand entries at their row keys. Each block
 * writes only its own range of target indices, so blocks never touch the same target entry. The
 * plain form overwrites those entries, and the accumulate form adds the scaled sum to them.
 */
using System;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation {

    internal class ParallelSparseMatrixOperationsOfDouble : IVectorMatrixMultiplyFromLeftOperation<double>,
                                                             IVectorMatrixAccumulateMultiplyFromLeftOperation<double> {

        /// <summary>
        /// Number of consecutive columns in one block, and the last block may be shorter; a zero
        /// value would make the division that counts blocks throw.
        /// </summary>
        private readonly long blockingFactor;

        public ParallelSparseMatrixOperationsOfDouble(long blockingFactor) {

            this.blockingFactor = blockingFactor;
        }

        // blocking over the matrix's columns

        void IVectorMatrixMultiplyFromLeftOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand,
                                                                    IVector<double> target) {

            var sparseBase = (ISparseMatrix<double>)@base;
            // Ceiling division: with 10 columns and a blocking factor of 4, (10 - 1) / 4 + 1 = 3
            // blocks, covering columns 0-3, 4-7 and 8-9.
            long blockCount = (sparseBase.Columns - 1) / blockingFactor + 1;
            ParallelUtil.For(0, blockCount, block => {
                // Clamps the last block to the column count: block 2 in the example gives Min(12,
                // 10) = 10.
                long endColumn = System.Math.Min(block * (long)blockingFactor + blockingFactor, sparseBase.Columns);
                for (long i = block * (long)blockingFactor; i < endColumn; i++) {
                    double sum = 0.0;
                    int nonzeroCount = sparseBase.GetNonzeroCount(i);
                    for (int j = 0; j < nonzeroCount; j++) {
                        var pair = sparseBase.GetNonzeroElement(i, j);
                        // Each pair's Key is a row index into operand and its Value is the matrix
                        // entry, so only stored nonzeros contribute.
                        sum += (double)pair.Value * (double)operand[pair.Key];
                    }
                    // Overwrites rather than adds, so target does not need clearing beforehand; it
                    // needs at least Columns entries.
                    target[i] = sum;
                }
            });
        }

        void IVectorMatrixAccumulateMultiplyFromLeftOperation<double>.Invoke(IMatrix<double> @base,
                                                                              IVector<double> operand,
                                                                              IVector<double> target,
                                                                              double scaleFactor) {
            var sparseBase = (ISparseMatrix<double>)@base;
            long blockCount = (sparseBase.Columns - 1) / blockingFactor + 1;
            ParallelUtil.For(0, blockCount, block => {
                long endColumn = System.Math.Min(block * (long)blockingFactor + blockingFactor, sparseBase.Columns);
                for (long i = block * (long)blockingFactor; i < endColumn; i++) {
                    double sum = 0.0;
                    int nonzeroCount = sparseBase.GetNonzeroCount(i);
                    for (int j = 0; j < nonzeroCount; j++) {
                        var pair = sparseBase.GetNonzeroElement(i, j);
                        sum += (double)pair.Value * (double)operand[pair.Key];
                    }
                    // The column sum is built unscaled and multiplied by scaleFactor once per
                    // column before it is added to the existing target entry.
                    target[i] += sum * scaleFactor;
                }
            });
        }
    }
}
