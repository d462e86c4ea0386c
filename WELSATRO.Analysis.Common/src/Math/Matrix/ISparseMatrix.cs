/*
 * Column-oriented sparse matrix. Each column's nonzeros are reached as (row, value) pairs, by
 * enumeration or by position. Columns can be cleared, values added into elements, and storage
 * reserved ahead.
 */
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace WELSATRO.Analysis.Common.Math.Matrix {
    public interface ISparseMatrix<T>: IMatrix<T> {

        IEnumerable<KeyValuePair<long, T>> GetColumnEnumerable(long columnIndex);

        [Pure]
        int GetNonzeroCount(long columnIndex);

        [Pure]
        KeyValuePair<long, T> GetNonzeroElement(long columnIndex, int nonzeroIndex);

        void ClearColumn(long columnIndex);

        void AddValueToElement(long rowIndex, long columnIndex, T value);
        
        void Reserve(int size);

        void ReserveFixed(int size);
    }
}
