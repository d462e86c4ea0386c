/*
 * Carries out EFloat vector and vector-matrix operations where the operand is a vector whose only
 * nonzero entry sits at NonzeroIndex and counts as one, as the scalar product returning the base
 * entry itself shows. Each method casts the operand to IdentityVectorOfHighPrecision and reduces
 * the work to one element, one row or one column instead of a full loop. Any Add or Multiply is
 * rounded through the EContext passed to the constructor, and every method casts the operand
 * first, so a different operand type fails there.
 */
using System;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common.Math.Operations.Implementation
{
    class IdentityVectorOperandOperationsOfHighPrecision :
        IVectorAddOperation<EFloat>,
        IVectorElementwiseMultiplyOperation<EFloat>,
        IVectorAccumulateElementwiseMultiplyOperation<EFloat>,
        IVectorMatrixMultiplyFromLeftOperation<EFloat>,
        IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>,
        IVectorMatrixMultiplyFromRightOperation<EFloat>,
        IVectorMatrixAccumulateMultiplyFromRightOperation<EFloat>,
        IVectorScalarProductOperation<EFloat>,
        IVectorMatrixScalarProductWithColumnOperation<EFloat>
    {
        /// <summary>
        /// Rounding context for every EFloat Add and Multiply below. Reads and copies are not
        /// rounded.
        /// </summary>
        private readonly EContext context;

        public IdentityVectorOperandOperationsOfHighPrecision(EContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Result is base plus scaleFactor times the unit vector, so only one entry differs from
        /// base. Example: base (1, 2, 3), NonzeroIndex 1 and scaleFactor 0.5 give (1, 2.5, 3).
        /// </summary>
        void IVectorAddOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            var identity = (IdentityVectorOfHighPrecision)operand;
            // The copy must come first because it overwrites all of target. The single entry is
            // then adjusted on top of the copied value.
            target.Set(@base);
            target[identity.NonzeroIndex] =
                target[identity.NonzeroIndex].Add(EFloat.FromDouble(scaleFactor), context);
        }

        /// <summary>
        /// Every product is zero except at NonzeroIndex, so target is cleared to base's length and
        /// zero plus base's entry is stored there. Example: base (4, 7, 9) with index 2 gives (0,
        /// 0, 9).
        /// </summary>
        void IVectorElementwiseMultiplyOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target)
        {
            var identity = (IdentityVectorOfHighPrecision)operand;
            target.Clear(@base.Length);
            target[identity.NonzeroIndex] =
                target[identity.NonzeroIndex].Add(@base[identity.NonzeroIndex], context);
        }

        /// <summary>
        /// Entries away from NonzeroIndex gain zero, so they are left untouched and no clear is
        /// done. Example: target entry 1, base entry 4 and scaleFactor 0.5 give 1 + 2 = 3.
        /// </summary>
        void IVectorAccumulateElementwiseMultiplyOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            var identity = (IdentityVectorOfHighPrecision)operand;
            target[identity.NonzeroIndex] =
                target[identity.NonzeroIndex].Add(@base[identity.NonzeroIndex].Multiply(EFloat.FromDouble(scaleFactor), context), context);
        }

        /// <summary>
        /// Copies the single matrix column picked by NonzeroIndex into target, with no arithmetic
        /// and no rounding.
        /// </summary>
        void IVectorMatrixMultiplyFromLeftOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target)
        {
            var identity = (IdentityVectorOfHighPrecision)operand;
            target.Set(@base.GetColumn(identity.NonzeroIndex));
        }

        /// <summary>
        /// Same column pick as above, but it is added into target through its Accumulate with
        /// scaleFactor instead of replacing it.
        /// </summary>
        void IVectorMatrixAccumulateMultiplyFromLeftOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            var identity = (IdentityVectorOfHighPrecision)operand;
            target.Accumulate(@base.GetColumn(identity.NonzeroIndex), scaleFactor);
        }

        /// <summary>
        /// Counterpart of the left-hand case that copies the row picked by NonzeroIndex into
        /// target.
        /// </summary>
        void IVectorMatrixMultiplyFromRightOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target)
        {
            var identity = (IdentityVectorOfHighPrecision)operand;
            target.Set(@base.GetRow(identity.NonzeroIndex));
        }

        void IVectorMatrixAccumulateMultiplyFromRightOperation<EFloat>.Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, IVector<EFloat> target, double scaleFactor)
        {
            var identity = (IdentityVectorOfHighPrecision)operand;
            target.Accumulate(@base.GetRow(identity.NonzeroIndex), scaleFactor);
        }

        /// <summary>
        /// The sum collapses to one term, base times one, so the entry is returned as stored and
        /// the context does no rounding.
        /// </summary>
        EFloat IVectorScalarProductOperation<EFloat>.Invoke(IVector<EFloat> @base, IVector<EFloat> operand)
        {
            var identity = (IdentityVectorOfHighPrecision)operand;
            return @base[identity.NonzeroIndex];
        }

        /// <summary>
        /// The column's scalar product keeps only the row at NonzeroIndex. Example: NonzeroIndex 3
        /// and columnIndex 5 return the matrix element [3, 5].
        /// </summary>
        EFloat IVectorMatrixScalarProductWithColumnOperation<EFloat>.
            Invoke(IMatrix<EFloat> @base, IVector<EFloat> operand, long columnIndex)
        {
            var identity = (IdentityVectorOfHighPrecision)operand;
            return @base[identity.NonzeroIndex, columnIndex];
        }
    }
}
