/*
 * Implements dense vector, matrix and vector-matrix operations on EFloat by plain index loops,
 * with every Add and Multiply rounded to one shared EContext. Operations that take a double scale
 * factor convert it to EFloat first, and take a shorter path when it equals exactly one.
 * Matrix-vector products build each output entry with an ordinary running sum and write it only
 * after the sum is complete. Scalar products, element sums and L1 norms instead pass every term to
 * MathUtil.KahanSum with a sum and compensation pair, then add the two. Loop bounds mostly come
 * from @base, so the other arguments must be at least as large.
 */
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    internal class SequentialDenseOperationsOfHighPrecision :
        IVectorAddOperation<EFloat>, IVectorScaleOperation<EFloat>, IVectorAccumulateOperation<EFloat>,
        IVectorElementwiseMultiplyOperation<EFloat>, IVectorAccumulateElementwiseMultiplyOperation<EFloat>,
        IVectorClearOperation<EFloat>, IVectorClearFirstNOperation<EFloat>,
        IMatrixAddOperation<EFloat>, IMatrixScaleOperation<EFloat>, IMatrixAccumulateOperation<EFloat>,
        IMatrixClearOperation<EFloat>,
        IVectorMatrixMultiplyFromLeftOperation<EFloat>, IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>,
        IVectorMatrixMultiplyFromRightOperation<EFloat>, IVectorMatrixAccumulateMultiplyFromRightOperation<EFloat>,
        IVectorScalarProductOperation<EFloat>, 
        IVectorMatrixScalarProductWithColumnOperation<EFloat>,
        IVectorSumElementsOperation<EFloat>, IVectorL1NormOperation<EFloat>
    {
        /// <summary>
        /// Sets the precision and rounding applied to every arithmetic step in this class.
        /// </summary>
        private readonly EContext context;

        public SequentialDenseOperationsOfHighPrecision(EContext context)
        {
            this.context = context;
        }

        void IVectorAddOperation<EFloat>.Invoke(
            IVector<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            // FromDouble keeps the double's binary value exactly, so only a factor of exactly 1.0
            // takes the shorter path; 0.9999999 still goes through the multiplication.
            var scaleFactorValue = EFloat.FromDouble(scaleFactor);
            if (EFloat.One.CompareTo(scaleFactorValue) == 0)
            {
                for (long index = 0; index < @base.Length; ++index)
                {
                    // Without the factor each element is rounded once, by the Add.
                    target[index] = @base[index].Add(operand[index], context);
                }

                return;
            }

            for (long index = 0; index < @base.Length; ++index)
            {
                // With a factor each element is rounded twice: once when operand is scaled and
                // again when the scaled value is added to base.
                target[index] = @base[index].Add(operand[index].Multiply((EFloat)scaleFactor, context), context);
            }
        }

        void IVectorScaleOperation<EFloat>.Invoke(
            IVector<EFloat> @base, IVector<EFloat> target, double scaleFactor)
        {
            var scaleFactorValue = EFloat.FromDouble(scaleFactor);
            if (EFloat.One.CompareTo(scaleFactorValue) == 0)
            {
                for (long index = 0; index < @base.Length; ++index)
                {
                    // The copy bypasses the context, so values keep their full precision; the
                    // scaling branch below rounds every element.
                    target[index] = @base[index];
                }

                return;
            }

            for (long index = 0; index < @base.Length; ++index)
            {
                target[index] = @base[index].Multiply(scaleFactorValue, context);
            }
        }

        void IVectorAccumulateOperation<EFloat>.Invoke(
            IVector<EFloat> @base, IVector<EFloat> target, double scaleFactor)
        {
            var scaleFactorValue = EFloat.FromDouble(scaleFactor);
            if (EFloat.One.CompareTo(scaleFactorValue) == 0)
            {
                for (long index = 0; index < @base.Length; ++index)
                {
                    // target is both read and written, so it must already hold valid values before
                    // the call.
                    target[index] = target[index].Add(@base[index], context);
                }

                return;
            }

            for (long index = 0; index < @base.Length; ++index)
            {
                // For example, target 1, base 2 and factor 0.5 give 1 + 1 = 2.
                target[index] = target[index].Add(@base[index].Multiply(scaleFactorValue, context), context);
            }
        }

        void IVectorElementwiseMultiplyOperation<EFloat>.Invoke(
            IVector<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target)
        {
            for (long index = 0; index < @base.Length; ++index)
            {
                // The element count comes from @base.Length; operand and target need at least that
                // many entries.
                target[index] = @base[index].Multiply(operand[index], context);
            }
        }

        void IVectorAccumulateElementwiseMultiplyOperation<EFloat>.Invoke(
            IVector<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            var scaleFactorValue = EFloat.FromDouble(scaleFactor);
            if (EFloat.One.CompareTo(scaleFactorValue) == 0)
            {
                for (long index = 0; index < @base.Length; ++index)
                {
                    // The product is rounded before it is added, so each element is rounded twice.
                    target[index] = target[index].Add(@base[index].Multiply(operand[index], context), context);
                }

                return;
            }

            for (long index = 0; index < @base.Length; ++index)
            {
                // The product is rounded, then scaled and rounded, then added and rounded, which
                // makes three roundings per element.
                target[index] = target[index].Add(
                    @base[index].Multiply(operand[index], context).Multiply(scaleFactorValue, context), context);
            }
        }

        void IVectorClearOperation<EFloat>.Invoke(IVector<EFloat> @base)
        {
            for (long index = 0; index < @base.Length; ++index)
            {
                // Every element is replaced with zero; the vector length is unchanged.
                @base[index] = EFloat.Zero;
            }
        }

        void IVectorClearFirstNOperation<EFloat>.Invoke(IVector<EFloat> @base, long length)
        {
            // Only indices below length are zeroed and later elements keep their values; a length
            // of zero or less clears nothing.
            for (long index = 0; index < length; ++index)
            {
                @base[index] = EFloat.Zero;
            }
        }

        void IMatrixAddOperation<EFloat>.Invoke(
            IMatrix<EFloat> @base, IMatrix<EFloat> operand, IMatrix<EFloat> target, double scaleFactor)
        {
            var scaleFactorValue = EFloat.FromDouble(scaleFactor);
            // Both loops take their bounds from @base, so operand and target need at least as many
            // rows and columns.
            if (EFloat.One.CompareTo(scaleFactorValue) == 0)
            {
                for (long rowIndex = 0; rowIndex < @base.Rows; ++rowIndex)
                {
                    for (long columnIndex = 0; columnIndex < @base.Columns; ++columnIndex)
                    {
                        target[rowIndex, columnIndex] =
                            @base[rowIndex, columnIndex].Add(operand[rowIndex, columnIndex], context);
                    }
                }

                return;
            }

            for (long rowIndex = 0; rowIndex < @base.Rows; ++rowIndex)
            {
                for (long columnIndex = 0; columnIndex < @base.Columns; ++columnIndex)
                {
                    target[rowIndex, columnIndex] = @base[rowIndex, columnIndex]
                        .Add(operand[rowIndex, columnIndex].Multiply(scaleFactorValue, context), context);
                }
            }
        }

        void IMatrixScaleOperation<EFloat>.Invoke(
            IMatrix<EFloat> @base, IMatrix<EFloat> target, double scaleFactor)
        {
            var scaleFactorValue = EFloat.FromDouble(scaleFactor);
            if (EFloat.One.CompareTo(scaleFactorValue) == 0)
            {
                for (long rowIndex = 0; rowIndex < @base.Rows; ++rowIndex)
                {
                    for (long columnIndex = 0; columnIndex < @base.Columns; ++columnIndex)
                    {
                        // As in the vector case, the copy keeps full precision, while the scaling
                        // branch rounds every entry.
                        target[rowIndex, columnIndex] = @base[rowIndex, columnIndex];
                    }
                }

                return;
            }

            for (long rowIndex = 0; rowIndex < @base.Rows; ++rowIndex)
            {
                for (long columnIndex = 0; columnIndex < @base.Columns; ++columnIndex)
                {
                    target[rowIndex, columnIndex] = @base[rowIndex, columnIndex].Multiply(scaleFactorValue, context);
                }
            }
        }

        void IMatrixAccumulateOperation<EFloat>.Invoke(
            IMatrix<EFloat> @base, IMatrix<EFloat> target, double scaleFactor)
        {
            var scaleFactorValue = EFloat.FromDouble(scaleFactor);
            if (EFloat.One.CompareTo(scaleFactorValue) == 0)
            {
                for (long rowIndex = 0; rowIndex < @base.Rows; ++rowIndex)
                {
                    for (long columnIndex = 0; columnIndex < @base.Columns; ++columnIndex)
                    {
                        // Entries of target are read before they are overwritten, so target must
                        // hold valid values before the call.
                        target[rowIndex, columnIndex] =
                            target[rowIndex, columnIndex].Add(@base[rowIndex, columnIndex], context);
                    }
                }

                return;
            }

            for (long rowIndex = 0; rowIndex < @base.Rows; ++rowIndex)
            {
                for (long columnIndex = 0; columnIndex < @base.Columns; ++columnIndex)
                {
                    target[rowIndex, columnIndex] =
                        target[rowIndex, columnIndex].Add(@base[rowIndex, columnIndex].Multiply(scaleFactorValue, context), context);
                }
            }
        }

        void IMatrixClearOperation<EFloat>.Invoke(IMatrix<EFloat> @base)
        {
            for (long rowIndex = 0; rowIndex < @base.Rows; ++rowIndex)
            {
                for (long columnIndex = 0; columnIndex < @base.Columns; ++columnIndex)
                {
                    // Every entry is zeroed in row-major order.
                    @base[rowIndex, columnIndex] = EFloat.Zero;
                }
            }
        }

        void IVectorMatrixMultiplyFromLeftOperation<EFloat>.Invoke(
            IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target)
        {
            // Computes target = operandᵀ·base one column at a time; for operand [1, 2] and base
            // [[3, 4], [5, 6]], target becomes [1·3 + 2·5, 1·4 + 2·6] = [13, 16].
            for (long columnIndex = 0; columnIndex < @base.Columns; ++columnIndex)
            {
                var sum = EFloat.Zero;

                // The row count comes from operand.Length rather than base.Rows, so the operand
                // length decides how many rows of base take part.
                for (long rowIndex = 0; rowIndex < operand.Length; ++rowIndex)
                {
                    // An ordinary running sum, rounded after each product and each addition,
                    // without compensation.
                    sum = sum.Add(operand[rowIndex].Multiply(@base[rowIndex, columnIndex], context), context);
                }

                target[columnIndex] = sum;
            }
        }

        void IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>.Invoke(
            IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            var scaleFactorValue = EFloat.FromDouble(scaleFactor);
            if (EFloat.One.CompareTo(scaleFactorValue) == 0)
            {
                for (long columnIndex = 0; columnIndex < @base.Columns; ++columnIndex)
                {
                    var sum = EFloat.Zero;

                    for (long rowIndex = 0; rowIndex < operand.Length; ++rowIndex)
                    {
                        sum = sum.Add(operand[rowIndex].Multiply(@base[rowIndex, columnIndex], context), context);
                    }

                    // The complete column sum is added to the existing target entry, rather than
                    // replacing it.
                    target[columnIndex] = target[columnIndex].Add(sum, context);
                }

                return;
            }

            for (long columnIndex = 0; columnIndex < @base.Columns; ++columnIndex)
            {
                var sum = EFloat.Zero;

                for (long rowIndex = 0; rowIndex < operand.Length; ++rowIndex)
                {
                    sum = sum.Add(operand[rowIndex].Multiply(@base[rowIndex, columnIndex], context), context);
                }
                // The factor scales the finished sum once, instead of scaling each product.
                target[columnIndex] = target[columnIndex].Add(sum.Multiply(scaleFactorValue, context), context);
            }
        }

        void IVectorMatrixMultiplyFromRightOperation<EFloat>.Invoke(
            IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target)
        {
            // Computes target = base·operand one row at a time; for base [[3, 4], [5, 6]] and
            // operand [1, 2], target becomes [3 + 8, 5 + 12] = [11, 17].
            for (long rowIndex = 0; rowIndex < @base.Rows; ++rowIndex)
            {
                var sum = EFloat.Zero;

                // The column count comes from operand.Length, so it decides how many columns of
                // each row are used.
                for (long columnIndex = 0; columnIndex < operand.Length; ++columnIndex)
                {
                    sum = sum.Add(operand[columnIndex].Multiply(@base[rowIndex, columnIndex], context), context);
                }

                target[rowIndex] = sum;
            }
        }

        void IVectorMatrixAccumulateMultiplyFromRightOperation<EFloat>.Invoke(
            IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            var scaleFactorValue = EFloat.FromDouble(scaleFactor);
            if (EFloat.One.CompareTo(scaleFactorValue) == 0)
            {
                for (long rowIndex = 0; rowIndex < @base.Rows; ++rowIndex)
                {
                    var sum = EFloat.Zero;

                    for (long columnIndex = 0; columnIndex < operand.Length; ++columnIndex)
                    {
                        sum = sum.Add(operand[columnIndex].Multiply(@base[rowIndex, columnIndex], context), context);
                    }

                    // The sum is added to what target already holds, so target must be initialised
                    // before the call.
                    target[rowIndex] = target[rowIndex].Add(sum, context);
                }

                return;
            }

            for (long rowIndex = 0; rowIndex < @base.Rows; ++rowIndex)
            {
                var sum = EFloat.Zero;

                for (long columnIndex = 0; columnIndex < operand.Length; ++columnIndex)
                {
                    sum = sum.Add(operand[columnIndex].Multiply(@base[rowIndex, columnIndex], context), context);
                }
                // As in the left-hand version, the scale is applied once per row sum, and target
                // keeps its earlier contents.
                target[rowIndex] = target[rowIndex].Add(sum.Multiply(scaleFactorValue, context), context);
            }
        }

        EFloat IVectorScalarProductOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> operand)
        {
            // Sum and compensation both start at zero, so an empty vector returns zero.
            var sum = EFloat.Zero;
            var compensation = EFloat.Zero;

            for (long index = 0; index < @base.Length; ++index)
            {
                // Each product is rounded to context, then handed to MathUtil.KahanSum, which
                // updates the sum and compensation by ref across iterations.
                MathUtil.KahanSum(@base[index].Multiply(operand[index], context), context, ref sum, ref compensation);
            }

            // The remaining compensation is added once, after all terms have been processed.
            return sum.Add(compensation, context);
        }

        EFloat IVectorMatrixScalarProductWithColumnOperation<EFloat>.Invoke(
            IMatrix<EFloat> @base, IVector<EFloat> operand, long columnIndex)
        {
            // Sums operand[i]·base[i, column] over all rows of base; operand needs at least
            // base.Rows entries.
            var sum = (EFloat)0;
            var compensation = (EFloat)0;

            for (long rowIndex = 0; rowIndex < @base.Rows; ++rowIndex)
            {
                MathUtil.KahanSum(
                    operand[rowIndex].Multiply(@base[rowIndex, columnIndex], context), context,
                    ref sum, ref compensation);
            }

            return sum.Add(compensation, context);
        }

        EFloat IVectorSumElementsOperation<EFloat>.Invoke(IVector<EFloat> @base)
        {
            var sum = (EFloat)0;
            var compensation = (EFloat)0;

            for (long index = 0; index < @base.Length; ++index)
            {
                // The elements are passed as they are; for [1, 2, 3] the result is 6.
                MathUtil.KahanSum(@base[index], context, ref sum, ref compensation);
            }

            return sum.Add(compensation, context);
        }

        EFloat IVectorL1NormOperation<EFloat>.Invoke(IVector<EFloat> @base)
        {
            var sum = (EFloat)0;
            var compensation = (EFloat)0;

            for (long index = 0; index < @base.Length; ++index)
            {
                // Absolute values are taken before summing, so [-2, 3] gives 2 + 3 = 5.
                MathUtil.KahanSum(@base[index].Abs(context), context, ref sum, ref compensation);
            }

            // The result is the sum plus its final compensation, rounded to context.
            return sum.Add(compensation, context);
        }
    }
}
