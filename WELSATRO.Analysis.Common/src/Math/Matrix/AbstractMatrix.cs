/*
 * Provides the element-independent behaviour of a matrix. Subclasses supply Rows, Columns and the
 * element indexer. This class sends every arithmetic operation to its OperationContext and hands
 * back the target object. Partial views, splits and row, column and diagonal vectors are built as
 * new wrapper objects around this instance, each given the same OperationContext. IsZero and
 * IsIdentity default to false and SplitSupported to true, and subclasses such as the sparse matrix
 * override them.
 */
using System;
using System.Text;
using PeterO.Numbers;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Matrix {
    public abstract class AbstractMatrix<T> : IMatrix<T> {

        public abstract long Rows { get; }
        public abstract long Columns { get; }
        
        public abstract T this[long rowIndex, long columnIndex] { get; set; }

        /// <summary>
        /// Every wrapper, view and combination built in this class is given this same context, so
        /// derived objects compute through it too.
        /// </summary>
        protected internal OperationContext OperationContext { get; set; }

        /// <inheritdoc />
        public virtual bool IsZero => false;

        /// <inheritdoc />
        public virtual bool IsIdentity => false;

        protected AbstractMatrix(OperationContext operationContext) {
            OperationContext = operationContext;
        }

        /// <summary>
        /// Returns a PartialMatrixWrapper built around this matrix, not a copy. Strides default to
        /// 1.
        /// </summary>
        public virtual IMatrix<T> GetPartial(long rowStartIndex, long columnStartIndex, long rowLength, long columnLength, long rowStride = 1, long columnStride = 1) => new PartialMatrixWrapper<T>(OperationContext, this, rowStartIndex, columnStartIndex, rowLength, columnLength, rowStride, columnStride);
        public virtual IMatrix<T> GetPartial(PartialMask mask) => Matrices.PartialMaskWrapper(OperationContext, this, mask);

        /// <summary>
        /// Split wraps this matrix in a MatrixSplitWrapper with the given block lengths.
        /// AbstractBlockMatrix overrides WeakSplit to skip this step when the blocking already
        /// fits.
        /// </summary>
        public virtual IBlockMatrix<T> Split(long[] rowBlockLength, long[] columnBlockLength) => new MatrixSplitWrapper<T>(OperationContext, this, rowBlockLength, columnBlockLength);

        /// <summary>
        /// The requested lengths are first run through MathUtil.WeakSplitLengths together with the
        /// real Rows or Columns count. The results then go to the virtual Split, so an override of
        /// Split also changes WeakSplit.
        /// </summary>
        public virtual IBlockMatrix<T> WeakSplit(long[] rowBlockLength, long[] columnBlockLength) {
            long[] rowLengths = MathUtil.WeakSplitLengths(rowBlockLength, Rows);
            long[] columnLengths = MathUtil.WeakSplitLengths(columnBlockLength, Columns);
            return Split(rowLengths, columnLengths);
        } 

        /// <summary>
        /// OperationContext writes the product into resultTarget, which is returned so calls can be
        /// chained.
        /// </summary>
        public IVector<T> MultiplyFromLeft(IVector<T> leftOperand, IVector<T> resultTarget){
            OperationContext.MultiplyFromLeft(this, leftOperand, resultTarget);
            return resultTarget;
        }

        public IVector<T> MultiplyFromRight(IVector<T> rightOperand, IVector<T> resultTarget){
            OperationContext.MultiplyFromRight(this, rightOperand, resultTarget);
            return resultTarget;
        }

        public IVector<T> AccumulateMultiplyFromLeft(IVector<T> leftOperand, IVector<T> resultTarget, double scaleFactor = 1){
            OperationContext.AccumulateMultiplyFromLeft(this, leftOperand, resultTarget, scaleFactor);
            return resultTarget;
        }

        public IVector<T> AccumulateMultiplyFromRight(IVector<T> rightOperand, IVector<T> resultTarget, double scaleFactor = 1){
            OperationContext.AccumulateMultiplyFromRight(this, rightOperand, resultTarget, scaleFactor);
            return resultTarget;
        }

        public T ScalarProductWithColumn(long columnIndex, IVector<T> vector) => OperationContext.ScalarProductWithColumn(this, vector, columnIndex);

        /// <summary>
        /// This matrix is both operand and target, so the sum replaces its contents.
        /// </summary>
        public IMatrix<T> Add(IMatrix<T> toAdd, double scaleFactor = 1){
            OperationContext.Add(this, toAdd, this, scaleFactor: scaleFactor);
            return this;
        }

        public IMatrix<T> Add(IMatrix<T> toAdd, IMatrix<T> resultTarget, double scaleFactor = 1){
            OperationContext.Add(this, toAdd, resultTarget, scaleFactor: scaleFactor);
            return resultTarget;
        }

        public IMatrix<T> Scale(double scaleFactor) {
            OperationContext.Scale(this, this, scaleFactor);
            return this;
        }

        public IMatrix<T> Scale(double scaleFactor, IMatrix<T> resultTarget) {
            OperationContext.Scale(this, resultTarget, scaleFactor);
            return resultTarget;
        }

        /// <summary>
        /// Unlike Add, this matrix is only the source here: resultTarget receives the scaled
        /// contribution and is returned.
        /// </summary>
        public IMatrix<T> Accumulate(IMatrix<T> resultTarget, double scaleFactor = 1) {
            OperationContext.Accumulate(this, resultTarget, scaleFactor);
            return resultTarget;
        }

        /// <summary>
        /// Clears in place through OperationContext and returns this matrix for chaining.
        /// </summary>
        public IMatrix<T> Clear() {
            OperationContext.Clear(this);
            return this;
        }

        /// <summary>
        /// Each call builds a new vector object around this matrix and row index.
        /// </summary>
        public virtual IVector<T> GetRow(long rowIndex) => new MatrixRowVector<T>(OperationContext, this, rowIndex);

        public virtual IVector<T> GetColumn(long columnIndex) => new MatrixColumnVector<T>(OperationContext, this, columnIndex);
        public virtual IVector<T> GetDiagonal() => new MatrixDiagonalVector<T>(OperationContext, this);

        /// <summary>
        /// T is checked at run time because generic code cannot pick the wrapper statically. Only
        /// double and EFloat have a normalized-system wrapper; any other T throws
        /// NotSupportedException.
        /// </summary>
        public virtual IMatrix<T> ToNormalizedLinearSystem() {
            if (typeof(T) == typeof(double)) return new NormalizedLinearSystemWrapper(OperationContext, (IMatrix<double>) this) as IMatrix<T>;
            if (typeof(T) == typeof(EFloat)) return new NormalizedLinearSystemWrapperOfHighPrecision(OperationContext, (IMatrix<EFloat>) this) as IMatrix<T>;
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds a lazy sum, 1·this + 1·diag(diagonal), with no elements copied. IndexOfDiagonal =
        /// 1 marks the second entry of the weighted array as the diagonal term.
        /// </summary>
        public virtual IMatrix<T> ToMatrixWithDiagonal(IVector<T> diagonal, bool safe = true) {
            ILinearCombinationMatrix<T> combinationMatrix = Matrices.LinearCombination(Rows, Columns,
                                                                                       new IWeightedMatrix<T>[] {
                                                                                           Matrices.WithWeight(this, 1.0),
                                                                                           Matrices.WithWeight(Matrices.Diagonal(OperationContext, diagonal), 1.0)
                                                                                       },
                                                                                       operationContext: OperationContext);
            combinationMatrix.IndexOfDiagonal = 1;
            return combinationMatrix;
        }

        public override string ToString() {
            // The capacity is only a hint; StringBuilder grows as needed.
            StringBuilder s = new StringBuilder((int) (Rows * Columns));
            for (long row = 0; row < Rows; row++) {
                for (long column = 0; column < Columns; column++) {
                    s.Append(this[row, column] + "; ");
                }
                s.Append(Environment.NewLine);
            }
            return s.ToString();
        }

        public virtual bool SplitSupported => true;
    }
}
