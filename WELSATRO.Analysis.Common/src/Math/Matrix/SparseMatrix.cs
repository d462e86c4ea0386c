/*
 * Stores a matrix column by column, each column being a SortedList from row index to value. A
 * column list is created on its first nonzero write and set back to null when its last entry is
 * removed, so an all-zero column costs only an empty array slot. Writing default(T) deletes the
 * entry instead of storing it, so only nonzeros are kept. Partial views, splitting and element
 * accumulation are not supported and throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    class SparseMatrix<T> : AbstractMatrix<T>, ISparseMatrix<T>
    {
        private readonly long rows;
        /// <summary>
        /// Invariant: a null slot means an all-zero column, and a non-null list always holds at
        /// least one entry, because Remove nulls it when it empties.
        /// </summary>
        private readonly SortedList<long, T>[] columns;

        public SparseMatrix(OperationContext operationContext, long rows, long columns)
            : base(operationContext)
        {
            this.rows = rows;
            // The array length fixes the column count; no column lists exist until values are
            // written.
            this.columns = new SortedList<long, T>[columns];
        }

        #region IMatrix<T> Members

        public override long Rows { get { return rows; } }

        public override long Columns { get { return columns.Length; } }

        /// <summary>
        /// Relies on the invariant that emptied columns are null, so no values need to be
        /// inspected.
        /// </summary>
        public override bool IsZero { get { return columns.All(i => i == null); } }

        public override T this[long rowIndex, long columnIndex]
        {
            get
            {
                // A missing entry or a null column reads as default(T).
                var ret = default(T);

                var column = columns[columnIndex];
                if (column != null)
                    column.TryGetValue(rowIndex, out ret);

                return ret;
            }
            set
            {
                // Example: setting (3, 2) to zero when row 3 is column 2's only entry removes it
                // and nulls column 2.
                if (EqualityComparer<T>.Default.Equals(value, default(T)))
                {
                    Remove(rowIndex, columnIndex);
                }
                else
                {
                    SetValue(rowIndex, columnIndex, value);
                }
            }
        }

        void Remove(long rowIndex, long columnIndex)
        {
            var column = columns[columnIndex];
            if (column == null)
                return;

            column.Remove(rowIndex);
            if (column.Count == 0)
                columns[columnIndex] = null;
        }

        void SetValue(long rowIndex, long columnIndex, T value)
        {
            var column = columns[columnIndex];
            if (column == null)
            {
                column = new SortedList<long, T>();
                columns[columnIndex] = column;
            }
            // The SortedList indexer replaces an existing row or inserts it in row order.
            column[rowIndex] = value;
        }

        public override IMatrix<T> GetPartial(long rowStartIndex, long columnStartIndex, long rowLength, long columnLength, long rowStride = 1, long columnStride = 1)
        {
            throw new PartialNotSupportedException();
        }

        public override IMatrix<T> GetPartial(PartialMask mask)
        {
            throw new PartialNotSupportedException();
        }

        public override IBlockMatrix<T> Split(long[] rowBlockLength, long[] columnBlockLength)
        {
            throw new SplitNotSupportedException();
        }

        public override IBlockMatrix<T> WeakSplit(long[] rowBlockLength, long[] columnBlockLength)
        {
            throw new SplitNotSupportedException();
        }

        public override bool SplitSupported { get { return false; } }
        #endregion

        #region ISparseMatrix<T> Members

        /// <summary>
        /// Yields entries in ascending row order; for a column with no entries it returns null, not
        /// an empty sequence.
        /// </summary>
        public IEnumerable<KeyValuePair<long, T>> GetColumnEnumerable(long columnIndex)
        {
            return columns[columnIndex];
        }

        public int GetNonzeroCount(long columnIndex)
        {
            var column = columns[columnIndex];
            return column == null ? 0 : column.Count;
        }

        /// <summary>
        /// nonzeroIndex counts stored entries in row order; for a column holding rows 1 and 5,
        /// index 1 gives row 5. The column must have entries, so check GetNonzeroCount first.
        /// </summary>
        public KeyValuePair<long, T> GetNonzeroElement(long columnIndex, int nonzeroIndex)
        {
            var column = columns[columnIndex];
            return new KeyValuePair<long, T>(column.Keys[nonzeroIndex], column.Values[nonzeroIndex]);
        }

        public void ClearColumn(long columnIndex)
        {
            // Nulling the slot keeps the empty-column invariant that IsZero relies on.
            columns[columnIndex] = null;
        }

        public void AddValueToElement(long rowIndex, long columnIndex, T value)
        {
            throw new OperationNotSupportedException();
        }

        /// <summary>
        /// Both reserve calls do nothing here; lists grow as values are set.
        /// </summary>
        public void Reserve(int size)
        {

        }

        public void ReserveFixed(int size)
        {

        }
        #endregion
    }
}
