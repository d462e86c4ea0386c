/*
 * Dense matrix that stores every element explicitly in a rectangular T[,] array and reads and
 * writes it directly through the indexer.
 */
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Matrix {
    public class ArrayMatrix<T> : AbstractMatrix<T> {

        private readonly T[,] array;

        public ArrayMatrix(OperationContext operationContext, long rowLength, long columnLength) : base(operationContext) {
            // Elements start at default(T), for example 0 for double or null for reference types.
            this.array = new T[rowLength, columnLength];
        }

        public ArrayMatrix(OperationContext operationContext, T[,] elements) : base(operationContext) {
            // The array is cloned, so later changes to the caller's array don't show up here. The
            // clone is shallow, so reference-type elements are shared.
            array = (T[,]) elements.Clone();
        }

        public sealed override long Rows => array.GetLongLength(0);
        public sealed override long Columns => array.GetLongLength(1);

        public override T this[long rowIndex, long columnIndex] {
            get => array[rowIndex, columnIndex];
            set => array[rowIndex, columnIndex] = value;
        }
    }
}
