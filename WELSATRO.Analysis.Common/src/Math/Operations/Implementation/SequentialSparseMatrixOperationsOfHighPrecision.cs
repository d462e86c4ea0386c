/*
 * Sparse-matrix operations over PeterO EFloat values, with every multiplication and addition
 * rounded through the EContext given to the constructor. The matrix is read column by column.
 * GetNonzeroCount gives the number of stored entries in a column, and GetNonzeroElement returns
 * each entry as a pair whose Key is the row index and whose Value is the entry. Left products
 * gather each column into one target entry, and right products scatter each column into target
 * rows. The accumulate variants take a double scale that is converted with EFloat.FromDouble.
 * Every operation reaches a cast of the base to ISparseMatrix, so other matrix types throw
 * InvalidCastException.
 */
using System;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    internal class SequentialSparseMatrixOperationsOfHighPrecision
        : IVectorMatrixMultiplyFromLeftOperation<EFloat>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>,
        IVectorMatrixMultiplyFromRightOperation<EFloat>,
        IVectorMatrixAccumulateMultiplyFromRightOperation<EFloat>,
        IVectorMatrixScalarProductWithColumnOperation<EFloat>,
        IMatrixAccumulateOperation<EFloat>,
        IMatrixClearOperation<EFloat>
    {
        /// <summary>
        /// Shared precision and rounding settings passed to every EFloat Multiply and Add below;
        /// the field is fixed for the life of the object.
        /// </summary>
        private readonly EContext context;

        public SequentialSparseMatrixOperationsOfHighPrecision(EContext context)
        {
            this.context = context;
        }

        void IVectorMatrixMultiplyFromLeftOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target)
        {
            ISparseMatrix<EFloat> matrix = (ISparseMatrix<EFloat>)@base;
            for (long columnIndex = 0L; columnIndex < matrix.Columns; columnIndex++)
            {
                // Each column starts from zero, so a column with no stored entries writes 0 to
                // target.
                EFloat result = EFloat.Zero;
                int end = matrix.GetNonzeroCount(columnIndex);
                for (int elementIndex = 0; elementIndex < end; elementIndex++)
                {
                    var element = matrix.GetNonzeroElement(columnIndex, elementIndex);
                    // Gathers the column against operand by row index: column 2 holding 3 in row 0
                    // and 4 in row 5, with operand[0] = 1 and operand[5] = 2, gives target[2] =
                    // 3*1 + 4*2 = 11.
                    result = result.Add(element.Value.Multiply(operand[element.Key], this.context), this.context);
                }

                // Overwrites target[columnIndex], so target needs at least Columns entries, and
                // operand must cover every row index that holds an entry.
                target[columnIndex] = result;
            }
        }

        void IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            ISparseMatrix<EFloat> matrix = (ISparseMatrix<EFloat>)@base;
            for (long columnIndex = 0L; columnIndex < matrix.Columns; columnIndex++)
            {
                EFloat result = EFloat.Zero;
                int end = matrix.GetNonzeroCount(columnIndex);
                for (int elementIndex = 0; elementIndex < end; elementIndex++)
                {
                    var element = matrix.GetNonzeroElement(columnIndex, elementIndex);
                    result = result.Add(element.Value.Multiply(operand[element.Key], this.context), this.context);
                }

                // The column sum is scaled and then added to the existing target value, with
                // rounding after the scale multiplication and again after the addition.
                target[columnIndex] = target[columnIndex].Add(result.Multiply(EFloat.FromDouble(scaleFactor), this.context), this.context);
            }
        }

        void IVectorMatrixMultiplyFromRightOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target)
        {
            // Clearing the first Rows entries matters because the accumulate call adds into
            // target; without it, earlier contents of target would end up in the product.
            target.Clear(@base.Rows);
            ((IVectorMatrixAccumulateMultiplyFromRightOperation<EFloat>)this).Invoke(@base, operand, target, 1.0d);
        }

        void IVectorMatrixAccumulateMultiplyFromRightOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            ISparseMatrix<EFloat> matrix = (ISparseMatrix<EFloat>)@base;
            EFloat eScaleFactor = EFloat.FromDouble(scaleFactor);
            // A scale equal to one skips the extra multiplication for each entry, saving one
            // rounding step each time.
            if (eScaleFactor.CompareTo(EFloat.One) == 0)
            {
                for (long columnIndex = 0L; columnIndex < matrix.Columns; columnIndex++)
                {
                    EFloat operandValue = operand[columnIndex];
                    int end = matrix.GetNonzeroCount(columnIndex);
                    for (int elementIndex = 0; elementIndex < end; elementIndex++)
                    {
                        var element = matrix.GetNonzeroElement(columnIndex, elementIndex);
                        // Scatters column entries into rows: the entry 4 at row 5, column 2, with
                        // operand[2] = 3, adds 12 to target[5].
                        target[element.Key] = target[element.Key].Add(element.Value.Multiply(operandValue, this.context), this.context);
                    }
                }

                return;
            }

            for (long columnIndex = 0L; columnIndex < matrix.Columns; columnIndex++)
            {
                EFloat operandValue = operand[columnIndex];
                int end = matrix.GetNonzeroCount(columnIndex);
                for (int elementIndex = 0; elementIndex < end; elementIndex++)
                {
                    var element = matrix.GetNonzeroElement(columnIndex, elementIndex);
                    // The product is rounded, then scaled and rounded again, before the addition
                    // is rounded.
                    target[element.Key] = target[element.Key].Add(element.Value.Multiply(operandValue, this.context).Multiply(eScaleFactor, this.context), this.context);
                }
            }
        }

        EFloat IVectorMatrixScalarProductWithColumnOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, long columnIndex)
        {
            ISparseMatrix<EFloat> matrix = (ISparseMatrix<EFloat>)@base;
            EFloat result = EFloat.Zero;
            // Dot product of a single column with operand; a column with no stored entries returns
            // zero.
            int end = matrix.GetNonzeroCount(columnIndex);
            for (int elementIndex = 0; elementIndex < end; elementIndex++)
            {
                var element = matrix.GetNonzeroElement(columnIndex, elementIndex);
                result = result.Add(element.Value.Multiply(operand[element.Key], this.context), this.context);
            }

            return result;
        }

        /// <summary>
        /// Adds base's stored entries, scaled, into target at the same row and column. Positions
        /// where base stores nothing keep target's value, and target is written only through its
        /// indexer.
        /// </summary>
        void IMatrixAccumulateOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IMatrix<EFloat> target, double scaleFactor)
        {
            ISparseMatrix<EFloat> matrix = (ISparseMatrix<EFloat>)@base;
            EFloat eScaleFactor = EFloat.FromDouble(scaleFactor);
            // A scale of one adds the entries directly without multiplying them.
            if (eScaleFactor.CompareTo(EFloat.One) == 0)
            {
                for (long columnIndex = 0L; columnIndex < matrix.Columns; columnIndex++)
                {
                    int end = matrix.GetNonzeroCount(columnIndex);
                    for (int elementIndex = 0; elementIndex < end; elementIndex++)
                    {
                        var element = matrix.GetNonzeroElement(columnIndex, elementIndex);
                        target[element.Key, columnIndex] = target[element.Key, columnIndex].Add(element.Value, this.context);
                    }
                }

                return;
            }

            for (long columnIndex = 0L; columnIndex < matrix.Columns; columnIndex++)
            {
                int end = matrix.GetNonzeroCount(columnIndex);
                for (int elementIndex = 0; elementIndex < end; elementIndex++)
                {
                    var element = matrix.GetNonzeroElement(columnIndex, elementIndex);
                    target[element.Key, columnIndex] = target[element.Key, columnIndex].Add(element.Value.Multiply(eScaleFactor, this.context), this.context);
                }
            }
        }

        void IMatrixClearOperation<EFloat>.Invoke(IMatrix<EFloat> @base)
        {
            ISparseMatrix<EFloat> matrix = (ISparseMatrix<EFloat>)@base;
            for (long columnIndex = 0L; columnIndex < matrix.Columns; columnIndex++)
            {
                // Clearing is delegated to ClearColumn one column at a time, covering every column
                // from 0 to Columns - 1.
                matrix.ClearColumn(columnIndex);
            }
        }
    }
}
