/*
 * Provides a strided rectangular view into another matrix without copying. Each view index maps to
 * start + stride * index in the original, and reads and writes go through that mapping. A partial
 * view of this view is folded into one direct view of the original.
 */
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    internal class PartialMatrixWrapper<T> : AbstractMatrix<T>
    {
        private readonly IMatrix<T> originalMatrix;
        private readonly long rowStartIndex;
        private readonly long columnStartIndex;
        private readonly long rowLength;
        private readonly long columnLength;
        private readonly long rowStride;
        private readonly long columnStride;

        public PartialMatrixWrapper(OperationContext operationContext, IMatrix<T> originalMatrix, long rowStartIndex, long columnStartIndex, long rowLength, long columnLength, long rowStride, long columnStride)
            : base(operationContext)
        {
            this.originalMatrix = originalMatrix;
            this.rowStartIndex = rowStartIndex;
            this.columnStartIndex = columnStartIndex;
            this.rowLength = rowLength;
            this.columnLength = columnLength;
            this.rowStride = rowStride;
            this.columnStride = columnStride;
        }

        public override sealed long Rows
        {
            get { return rowLength; }
        }

        public override sealed long Columns
        {
            get { return columnLength; }
        }

        private long GetOriginalRowIndex(long rowIndex)
        {
            // Example: start 1 and stride 2 map view row 3 to original row 7; bounds are left to
            // the original's indexer.
            return rowStartIndex + rowStride * rowIndex;
        }

        private long GetOriginalColumnIndex(long columnIndex)
        {
            return columnStartIndex + columnStride * columnIndex;
        }

        public override T this[long rowIndex, long columnIndex]
        {
            get { return originalMatrix[GetOriginalRowIndex(rowIndex), GetOriginalColumnIndex(columnIndex)]; }
            // Writes land in the original, so changes made through the view are seen there.
            set { originalMatrix[GetOriginalRowIndex(rowIndex), GetOriginalColumnIndex(columnIndex)] = value; }
        }

        public override IMatrix<T> GetPartial(long relativeRowStartIndex, long relativeColumnStartIndex, long newRowLength, long newColumnLength, long relativeRowStride = 1, long relativeColumnStride = 1)
        {
            // Composition example: outer start 1 and stride 2 with relative start 2 and stride 3
            // give absolute start 5 and stride 6. New index k then reads original 5 + 6k, the same
            // cell as outer index 2 + 3k.
            var absoluteRowStartIndex = GetOriginalRowIndex(relativeRowStartIndex);
            var absoluteColumnStartIndex = GetOriginalColumnIndex(relativeColumnStartIndex);
            var newRowStride = rowStride*relativeRowStride;
            var newColumnStride = columnStride*relativeColumnStride;

            // The result is requested from the original directly, leaving this wrapper out of the
            // returned view.
            return originalMatrix.GetPartial(absoluteRowStartIndex, absoluteColumnStartIndex, newRowLength, newColumnLength, newRowStride, newColumnStride);
        }
    }
}
