/*
 * Sparse EFloat matrix stored by column. Each column is either null, meaning all zeros, or a
 * SortedList from row index to a nonzero value. The indexer returns zero for absent entries and
 * routes writes through SetValue or Remove, so zero is never stored and a column that becomes
 * empty goes back to null. Views, splits and AddValueToElement throw. The column methods expose
 * each column's nonzero entries in ascending row order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeterO.Numbers;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Matrix {
    internal class SparseMatrixOfHighPrecision : AbstractMatrix<EFloat>, ISparseMatrix<EFloat> {

        private readonly long rows;
        /// <summary>
        /// Invariant: each slot is null or holds at least one nonzero entry. The constructor,
        /// Remove, SetValue and ClearColumn all keep it.
        /// </summary>
        private readonly SortedList<long, EFloat>[] columns;

        public SparseMatrixOfHighPrecision(OperationContext operationContext, long rows, long columns) : base(operationContext) {
            this.rows = rows;
            this.columns = new SortedList<long, EFloat>[columns];
        }

        public override long Rows => rows;
        public override long Columns => columns.Length;

        /// <summary>
        /// Correct only because of the column invariant: a non-null column always holds a nonzero
        /// value.
        /// </summary>
        public override bool IsZero => columns.All(i => i == null);

        public override EFloat this[long rowIndex, long columnIndex] {
            get {
                SortedList<long, EFloat> column = columns[columnIndex];
                // A null column, or a row missing from the list, reads as EFloat.Zero.
                if (column != null && column.TryGetValue(rowIndex, out EFloat element)) {
                    return element;
                }
                return EFloat.Zero;
            }
            set {
                // Compared by numeric value, so writing any EFloat equal to zero deletes the entry
                // instead of storing it.
                if (value.CompareTo(EFloat.Zero) == 0) {
                    Remove(rowIndex, columnIndex);
                    return;
                }
                SetValue(rowIndex, columnIndex, value);
            }
        }

        private void Remove(long rowIndex, long columnIndex) {
            SortedList<long, EFloat> column = columns[columnIndex];
            if (column == null) {
                return;
            }
            // Removing a row that is absent leaves the list unchanged.
            column.Remove(rowIndex);
            // An emptied list is dropped so that IsZero and GetNonzeroCount see an all-zero column
            // as null.
            if (column.Count == 0) {
                columns[columnIndex] = null;
            }
        }

        private void SetValue(long rowIndex, long columnIndex, EFloat value) {
            SortedList<long, EFloat> column = columns[columnIndex];
            if (column == null) {
                // A column's list is created only on its first nonzero write.
                column = new SortedList<long, EFloat>();
                columns[columnIndex] = column;
            }
            column[rowIndex] = value;
        }

        /// <summary>
        /// The column-keyed storage has no partial view, so both GetPartial overloads throw. Split
        /// and WeakSplit throw as well, and SplitSupported reports false.
        /// </summary>
        public override IMatrix<EFloat> GetPartial(long rowStartIndex, long columnStartIndex, long rowLength, long columnLength, long rowStride = 1, long columnStride = 1) {
            throw new PartialNotSupportedException();
        }

        public override IMatrix<EFloat> GetPartial(PartialMask mask) {
            throw new PartialNotSupportedException();
        }

        public override IBlockMatrix<EFloat> Split(long[] rowBlockLength, long[] columnBlockLength) {
            throw new SplitNotSupportedException();
        }

        public override IBlockMatrix<EFloat> WeakSplit(long[] rowBlockLength, long[] columnBlockLength) {
            throw new SplitNotSupportedException();
        }

        public override bool SplitSupported => false;

        /// <summary>
        /// An all-zero column is stored as null and is returned as null here, not as an empty
        /// sequence.
        /// </summary>
        public IEnumerable<KeyValuePair<long, EFloat>> GetColumnEnumerable(long columnIndex) => columns[columnIndex];

        /// <summary>
        /// Returns 0 for a null column.
        /// </summary>
        public int GetNonzeroCount(long columnIndex) => columns[columnIndex]?.Count ?? 0;

        /// <summary>
        /// nonzeroIndex is a position in ascending row order, from 0 to GetNonzeroCount − 1. Keys
        /// and Values share positions: with entries at rows 2 and 7, index 1 gives (7, value). It
        /// needs a non-null column.
        /// </summary>
        public KeyValuePair<long, EFloat> GetNonzeroElement(long columnIndex, int nonzeroIndex) {
            SortedList<long, EFloat> column = columns[columnIndex];
            return new KeyValuePair<long, EFloat>(column.Keys[nonzeroIndex], column.Values[nonzeroIndex]);
        }

        public void ClearColumn(long columnIndex) {
            // Dropping the list zeroes the whole column and keeps the column invariant.
            columns[columnIndex] = null;
        }

        public void AddValueToElement(long rowIndex, long columnIndex, EFloat value) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Both are no-ops because each column's list grows on demand.
        /// </summary>
        public void Reserve(int size) { }
        public void ReserveFixed(int size) { }

        /// <summary>
        /// Same lazy sum as the base class, except that the diagonal term is a
        /// DiagonalMatrixOfHighPrecision. It is still at index 1 of the weighted array.
        /// </summary>
        public override IMatrix<EFloat> ToMatrixWithDiagonal(IVector<EFloat> diagonal, bool safe = true) {
            ILinearCombinationMatrix<EFloat> combinationMatrix = Matrices.LinearCombination(Rows, Columns,
                                                                                            new IWeightedMatrix<EFloat>[] {
                                                                                                Matrices.WithWeight(this, 1.0),
                                                                                                Matrices.WithWeight(new DiagonalMatrixOfHighPrecision(OperationContext, diagonal), 1.0)
                                                                                            },
                                                                                            operationContext: OperationContext);
            combinationMatrix.IndexOfDiagonal = 1;
            return combinationMatrix;
        }

    }
}
