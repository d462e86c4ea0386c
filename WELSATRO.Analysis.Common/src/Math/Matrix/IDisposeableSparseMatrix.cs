using System;

namespace WELSATRO.Analysis.Common.Math.Matrix {

    /// <summary>
    /// A sparse matrix whose storage is released by Dispose.
    /// </summary>
    public interface IDisposeableSparseMatrix<T> : ISparseMatrix<T>, IDisposable {
    }

}
