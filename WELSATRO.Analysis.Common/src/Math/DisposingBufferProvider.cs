/*
 * Records every vector and sparse matrix it allocates in a list and disposes all of them when the
 * provider is disposed. UngetObject releases one buffer early by removing it from the list and
 * disposing it at once, so the final Dispose does not reach it again.
 */
using System;
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math
{
    /// <summary>
    /// Buffer provider that disposes all temporary objects
    /// </summary>
    internal sealed class DisposingBufferProvider : AbstractBufferProvider
    {
        private readonly IList<IDisposable> toDispose = new List<IDisposable>();

        public override IVector<T> GetVector<T>(long length)
        {
            IDisposableVector<T> ret = Vectors.NewDisposableVector<T>(length);
            // Registered here so Dispose can release it later.
            toDispose.Add(ret);
            return ret;
        }

        public override ISparseMatrix<T> GetSparseMatrix<T>(long rows, long columns)
        {
            IDisposeableSparseMatrix<T> ret = Matrices.NewDisposeableSparseMatrix<T>(rows, columns);
            toDispose.Add(ret);
            return ret;
        }

        public override void Dispose()
        {
            base.Dispose();

            // Dispose all cached vectors
            foreach( IDisposable vector in toDispose )
            {
                vector.Dispose();
            }
        }

        public override void UngetObject(object obj)
        {
            // Only objects that implement IDisposable can be returned.
            IDisposable disposable = obj as IDisposable;
            if( disposable == null )
            {
                throw new InvalidOperationException("Given object is not disposable");
            }

            // An object missing from the list is rejected rather than disposed, whether it came
            // from another provider or was already returned.
            int index = toDispose.IndexOf(disposable);
            if( index == -1 )
            {
                throw new InvalidOperationException("Given object doesn't belong to this provider");
            }

            toDispose.RemoveAt(index);

            disposable.Dispose();
        }
    }
}
