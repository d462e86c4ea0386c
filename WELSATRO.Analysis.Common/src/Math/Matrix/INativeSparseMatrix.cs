/*
 * Disposable value-type sparse matrix handing out native pointers to its nonzero counts, row
 * indices and values.
 */
using System;
using WELSATRO.Analysis.Common.Math.Operations.Marker;

namespace WELSATRO.Analysis.Common.Math.Matrix {

    public interface INativeSparseMatrix<T>: IDisposeableSparseMatrix<T> where T: struct {

        void GetPointers(out IntPtr nonzeroCount, out IntPtr rowIndices, out IntPtr values);

    }

}
