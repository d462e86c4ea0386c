/*
 * Implements the dense vector and matrix operations for doubles on a single thread, through
 * element indexers. Each loop is bounded by @base, so operand and target must be at least that
 * large. Scaled operations take a separate path when the factor is exactly 1, which skips the
 * multiplication and gives the same values. Sums that return a scalar go through MathUtil.KahanSum
 * with a separate error term that is added back at the end.
 */
namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    using WELSATRO.Analysis.Common.Math.Matrix;
    using WELSATRO.Analysis.Common.Math.Vector;

    internal class SequentialDenseOperationsOfDouble : IVectorAddOperation<double>, IVectorScaleOperation<double>,
        IVectorAccumulateOperation<double>, IVectorElementwiseMultiplyOperation<double>,
        IVectorAccumulateElementwiseMultiplyOperation<double>, IVectorClearOperation<double>,
        IVectorClearFirstNOperation<double>, IMatrixAddOperation<double>, IMatrixScaleOperation<double>,
        IMatrixAccumulateOperation<double>, IMatrixClearOperation<double>,
        IVectorMatrixMultiplyFromLeftOperation<double>, IVectorMatrixAccumulateMultiplyFromLeftOperation<double>,
        IVectorMatrixMultiplyFromRightOperation<double>, IVectorMatrixAccumulateMultiplyFromRightOperation<double>,
        IVectorScalarProductOperation<double>, IVectorMatrixScalarProductWithColumnOperation<double>,
        IVectorSumElementsOperation<double>, IVectorL1NormOperation<double>
    {
        /// <summary>
        /// Computes target = base + scaleFactor × operand elementwise. Target may be written while
        /// base or operand is still being read, in ascending index order.
        /// </summary>
        void IVectorAddOperation<double>.Invoke(IVector<double> @base, IVector<double> operand, IVector<double> target, double scaleFactor)
        {
            if (scaleFactor == 1d)
            {
                for (long i = 0; i < @base.Length; i++)
                {
                    target[i] = @base[i] + operand[i];
                }

                return;
            }

            for (long i = 0; i < @base.Length; i++)
            {
                target[i] = @base[i] + operand[i] * scaleFactor;
            }
        }

        /// <summary>
        /// Computes target = scaleFactor × base; with factor 1 this is a plain copy.
        /// </summary>
        void IVectorScaleOperation<double>.Invoke(IVector<double> @base, IVector<double> target, double scaleFactor)
        {
            if (scaleFactor == 1d)
            {
                for (long i = 0; i < @base.Length; i++)
                {
                    target[i] = @base[i];
                }

                return;
            }

            for (long i = 0; i < @base.Length; i++)
            {
                target[i] = @base[i] * scaleFactor;
            }
        }

        /// <summary>
        /// Adds scaleFactor × base onto target's existing values, so target must already be
        /// initialised.
        /// </summary>
        void IVectorAccumulateOperation<double>.Invoke(IVector<double> @base, IVector<double> target, double scaleFactor)
        {
            if (scaleFactor == 1d)
            {
                for (long i = 0; i < @base.Length; i++)
                {
                    target[i] += @base[i];
                }

                return;
            }

            for (long i = 0; i < @base.Length; i++)
            {
                target[i] += @base[i] * scaleFactor;
            }
        }

        /// <summary>
        /// Computes the elementwise product base[i] × operand[i] into target.
        /// </summary>
        void IVectorElementwiseMultiplyOperation<double>.Invoke(IVector<double> @base, IVector<double> operand,
            IVector<double> target)
        {
            for (long i = 0; i < @base.Length; i++)
            {
                target[i] = @base[i] * operand[i];
            }
        }

        /// <summary>
        /// Adds base[i] × operand[i] × scaleFactor onto target.
        /// </summary>
        void IVectorAccumulateElementwiseMultiplyOperation<double>.Invoke(IVector<double> @base, IVector<double> operand,
            IVector<double> target, double scaleFactor)
        {
            if (scaleFactor == 1d)
            {
                for (long i = 0; i < @base.Length; i++)
                {
                    target[i] += @base[i] * operand[i];
                }

                return;
            }

            for (long i = 0; i < @base.Length; i++)
            {
                target[i] += @base[i] * operand[i] * scaleFactor;
            }
        }

        void IVectorClearOperation<double>.Invoke(IVector<double> @base)
        {
            for (long i = 0; i < @base.Length; i++)
            {
                @base[i] = 0d;
            }
        }

        /// <summary>
        /// Zeroes indices 0 to length − 1 only; length is not checked against the vector's size.
        /// </summary>
        void IVectorClearFirstNOperation<double>.Invoke(IVector<double> @base, long length)
        {
            for (long i = 0; i < length; i++)
            {
                @base[i] = 0d;
            }
        }

        /// <summary>
        /// Computes target = base + scaleFactor × operand, cell by cell in row-major order over
        /// base's dimensions.
        /// </summary>
        void IMatrixAddOperation<double>.Invoke(IMatrix<double> @base, IMatrix<double> operand, IMatrix<double> target, double scaleFactor)
        {
            if (scaleFactor == 1d)
            {
                for (long row = 0; row < @base.Rows; row++)
                {
                    for (long column = 0; column < @base.Columns; column++)
                    {
                        target[row, column] = @base[row, column] + operand[row, column];
                    }
                }

                return;
            }

            for (long row = 0; row < @base.Rows; row++)
            {
                for (long column = 0; column < @base.Columns; column++)
                {
                    target[row, column] = @base[row, column] + operand[row, column] * scaleFactor;
                }
            }
        }

        /// <summary>
        /// Computes target = scaleFactor × base; with factor 1 this copies every cell.
        /// </summary>
        void IMatrixScaleOperation<double>.Invoke(IMatrix<double> @base, IMatrix<double> target, double scaleFactor)
        {
            if (scaleFactor == 1d)
            {
                for (long row = 0; row < @base.Rows; row++)
                {
                    for (long column = 0; column < @base.Columns; column++)
                    {
                        target[row, column] = @base[row, column];
                    }
                }

                return;
            }

            for (long row = 0; row < @base.Rows; row++)
            {
                for (long column = 0; column < @base.Columns; column++)
                {
                    target[row, column] = @base[row, column] * scaleFactor;
                }
            }
        }

        /// <summary>
        /// Adds scaleFactor × base onto target's existing cells.
        /// </summary>
        void IMatrixAccumulateOperation<double>.Invoke(IMatrix<double> @base, IMatrix<double> target, double scaleFactor)
        {
            if (scaleFactor == 1d)
            {
                for (long row = 0; row < @base.Rows; row++)
                {
                    for (long column = 0; column < @base.Columns; column++)
                    {
                        target[row, column] += @base[row, column];
                    }
                }

                return;
            }

            for (long row = 0; row < @base.Rows; row++)
            {
                for (long column = 0; column < @base.Columns; column++)
                {
                    target[row, column] += @base[row, column] * scaleFactor;
                }
            }
        }

        /// <summary>
        /// Writes zero into every cell, so the matrix's setter must accept zero everywhere.
        /// </summary>
        void IMatrixClearOperation<double>.Invoke(IMatrix<double> @base)
        {
            for (long row = 0; row < @base.Rows; row++)
            {
                for (long column = 0; column < @base.Columns; column++)
                {
                    @base[row, column] = 0;
                }
            }
        }

        /// <summary>
        /// Computes the row vector operand × base: target[column] is the sum over rows of
        /// operand[row] × base[row, column]. Target needs base.Columns entries.
        /// </summary>
        void IVectorMatrixMultiplyFromLeftOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand,
            IVector<double> target)
        {
            for (long column = 0; column < @base.Columns; column++)
            {
                double product = 0;

                // The inner bound is operand's length, not base.Rows, so operand sets how many
                // rows take part.
                for (long row = 0; row < operand.Length; row++)
                {
                    product += operand[row] * @base[row, column];
                }

                target[column] = product;
            }
        }

        /// <summary>
        /// Adds operand × base onto target. The scale factor multiplies each finished column sum
        /// once, rather than each term.
        /// </summary>
        void IVectorMatrixAccumulateMultiplyFromLeftOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand,
            IVector<double> target, double scaleFactor)
        {
            if (scaleFactor == 1d)
            {
                for (long column = 0; column < @base.Columns; column++)
                {
                    double product = 0;

                    for (long row = 0; row < operand.Length; row++)
                    {
                        product += operand[row] * @base[row, column];
                    }

                    target[column] += product;
                }

                return;
            }

            for (long column = 0; column < @base.Columns; column++)
            {
                double product = 0;

                for (long row = 0; row < operand.Length; row++)
                {
                    product += operand[row] * @base[row, column];
                }

                target[column] += product * scaleFactor;
            }
        }

        /// <summary>
        /// Computes base × operand: target[row] is the sum over columns of base[row, column] ×
        /// operand[column]. Target needs base.Rows entries.
        /// </summary>
        void IVectorMatrixMultiplyFromRightOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand,
            IVector<double> target)
        {
            for (long row = 0; row < @base.Rows; row++)
            {
                double product = 0;

                // The inner bound is operand's length, so operand sets how many columns take part.
                for (long column = 0; column < operand.Length; column++)
                {
                    product += operand[column] * @base[row, column];
                }

                target[row] = product;
            }
        }

        /// <summary>
        /// Adds base × operand onto target, scaling each finished row sum once.
        /// </summary>
        void IVectorMatrixAccumulateMultiplyFromRightOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand,
            IVector<double> target, double scaleFactor)
        {
            if (scaleFactor == 1d)
            {
                for (long row = 0; row < @base.Rows; row++)
                {
                    double product = 0;

                    for (long column = 0; column < operand.Length; column++)
                    {
                        product += operand[column] * @base[row, column];
                    }

                    target[row] += product;
                }

                return;
            }

            for (long row = 0; row < @base.Rows; row++)
            {
                double product = 0;

                for (long column = 0; column < operand.Length; column++)
                {
                    product += operand[column] * @base[row, column];
                }

                target[row] += product * scaleFactor;
            }
        }

        /// <summary>
        /// Dot product of base and operand, taking its length from base.
        /// </summary>
        double IVectorScalarProductOperation<double>.Invoke(IVector<double> @base, IVector<double> operand)
        {
            // The error term carries the compensation that KahanSum tracks beside the running sum.
            // An empty vector returns 0.
            double sum = 0, error = 0;

            for (long i = 0; i < @base.Length; i++)
            {
                MathUtil.KahanSum(@base[i] * operand[i], ref sum, ref error);
            }

            return sum + error;
        }

        /// <summary>
        /// Dot product of operand with column columnIndex of base, running over base.Rows entries.
        /// </summary>
        double IVectorMatrixScalarProductWithColumnOperation<double>.Invoke(IMatrix<double> @base, IVector<double> operand, long columnIndex)
        {
            double sum = 0, error = 0;

            for (long i = 0; i < @base.Rows; i++)
            {
                MathUtil.KahanSum(operand[i] * @base[i, columnIndex], ref sum, ref error);
            }

            return sum + error;
        }

        /// <summary>
        /// Sums all elements with the same compensated accumulation.
        /// </summary>
        double IVectorSumElementsOperation<double>.Invoke(IVector<double> @base)
        {
            double sum = 0, error = 0;

            for (long i = 0; i < @base.Length; i++)
            {
                MathUtil.KahanSum(@base[i], ref sum, ref error);
            }

            return sum + error;
        }

        /// <summary>
        /// L1 norm: sums the absolute values, so the result is never negative unless an element is
        /// NaN.
        /// </summary>
        double IVectorL1NormOperation<double>.Invoke(IVector<double> @base)
        {
            double sum = 0, error = 0;

            for (long i = 0; i < @base.Length; i++)
            {
                MathUtil.KahanSum(System.Math.Abs(@base[i]), ref sum, ref error);
            }

            return sum + error;
        }
    }
}
