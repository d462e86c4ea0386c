using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    /// <summary>
    /// Kronecker product operations over EFloat, where every product and sum in the single-column
    /// path is rounded through the supplied context.
    /// </summary>
    class SequentialKroneckerMatrixOperationsOfHighPrecision : SequentialKroneckerMatrixOperations<EFloat>, IVectorMatrixScalarProductWithColumnOperation<EFloat>
    {
        private readonly EContext context;

        public SequentialKroneckerMatrixOperationsOfHighPrecision(EContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Applies the factors left to right, ping-ponging between the two buffers so that no
        /// factor's output overwrites its own input.
        /// </summary>
        protected override IVector<EFloat> MultiplyFromLeftWithBuffers(IKroneckerMatrix<EFloat> matrix, IVector<EFloat> leftOperand, IVector<EFloat> buf1, IVector<EFloat> buf2, IFlexiblePartialVector<EFloat> partial1, IFlexiblePartialVector<EFloat> partial2)
        {
            var source = buf1;
            var target = buf2;
            var vectorSource = partial1;
            var vectorTarget = partial2;
            // The operand is copied into the first buffer because each factor pass reads the
            // source through the partial views, never from leftOperand directly.
            Vectors.Set(source, leftOperand);
            long iLeftBlock = 1;
            // Starts as the product of the rows of every factor after the first. For factor rows
            // 2,3,4 it begins at 12, then becomes 4, then 1.
            var lcmRows = 1L;
            for (int matrixIndex = 1; matrixIndex < matrix.Factors.Count; matrixIndex++)
            {
                lcmRows *= matrix.Factors[matrixIndex].Rows;
            }
            var operationContext = ((AbstractMatrix<EFloat>)matrix).OperationContext;
            // The vectors are swapped only after a non-identity factor, so an identity factor
            // costs nothing and the data stays in the current source.
            for (int matrixIndex = 0; matrixIndex < matrix.Factors.Count; matrixIndex++)
            {
                var factor = matrix.Factors[matrixIndex];
                if (!factor.IsIdentity)
                {
                    MultiplyFromLeftInnerLoop(factor, operationContext, vectorSource, vectorTarget, iLeftBlock, lcmRows);
                    var tmp = target;
                    target = source;
                    source = tmp;
                    var tmp2 = vectorTarget;
                    vectorTarget = vectorSource;
                    vectorSource = tmp2;
                }
                // The count of blocks left of the next factor grows by this factor's columns,
                // because the vector now holds its output.
                iLeftBlock *= factor.Columns;
                if (matrixIndex != matrix.Factors.Count - 1)
                {
                    lcmRows /= matrix.Factors[matrixIndex + 1].Rows;
                }
            }
            // After the final swap, source is the buffer holding the last written result.
            return source;
        }

        /// <summary>
        /// For each of iLeft blocks and each of iRight interleaved positions, multiplies the
        /// strided slice (stride iRight) by the factor.
        /// </summary>
        private void MultiplyFromLeftInnerLoop(IMatrix<EFloat> factor, OperationContext operationContext, IFlexiblePartialVector<EFloat> sourcePartial, IFlexiblePartialVector<EFloat> targetPartial, long iLeft, long iRight)
        {
            var factorRows = factor.Rows;
            var factorColumns = factor.Columns;
            var sourceOffset = 0L;
            var targetOffset = 0L;

            // The operation is looked up once per factor, with these partial vectors, and reused
            // for every slice.
            var multiply = operationContext
                .GetOperation<IVectorMatrixMultiplyFromLeftOperation<EFloat>>(
                OperationName.VectorMatrixMultiplyFromLeft, factor, sourcePartial, targetPartial);

            for (long i = 0L; i < iLeft; ++i)
            {
                for (long j = 0; j < iRight; ++j)
                {
                    sourcePartial.SetPartial(sourceOffset + j, factorRows, iRight);
                    targetPartial.SetPartial(targetOffset + j, factorColumns, iRight);

                    multiply.Invoke(factor, sourcePartial, targetPartial);
                }
                // Each block spans rows·iRight entries in the source and columns·iRight in the
                // target, since the vector length changes from rows to columns.
                sourceOffset += factorRows * iRight;
                targetOffset += factorColumns * iRight;
            }
        }

        /// <summary>
        /// Computes one entry of operand times the matrix, column columnIndex, without forming the
        /// whole product vector.
        /// </summary>
        EFloat IVectorMatrixScalarProductWithColumnOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, long columnIndex)
        {
            var matrix = (KroneckerMatrix<EFloat>)@base;
            return RecursiveScalarProduct(matrix, columnIndex, operand, 0, 0, matrix.Columns);
        }

        /// <summary>
        /// columnStride is the product of the columns of factors from factorIndex onward.
        /// globalOffset is the row index built up in the mixed radix of the factor rows.
        /// </summary>
        private EFloat RecursiveScalarProduct(IKroneckerMatrix<EFloat> matrix, long columnIndex, IVector<EFloat> vector, int factorIndex, long globalOffset, long columnStride)
        {
            while (true)
            {
                // Once every factor is consumed, globalOffset is a complete row index into the
                // operand.
                if (factorIndex >= matrix.Factors.Count)
                {
                    return vector[globalOffset];
                }
                var factor = matrix.Factors[factorIndex];
                columnStride /= factor.Columns;

                // Splits the column index in mixed radix. With stride 6 after dividing, column 14
                // gives local column 2 and remaining column 2.
                var localColumn = columnIndex / columnStride;
                var remainingColumn = columnIndex % columnStride;
                var newOffset = globalOffset * factor.Rows;

                // An identity factor has a single nonzero at the row equal to the column, so the
                // recursion continues as a loop without branching.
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
                // For sparse factors, only nonzero rows of the column are visited. The key is the
                // row and the value is the entry.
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
