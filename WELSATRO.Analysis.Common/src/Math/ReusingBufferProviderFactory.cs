/*
 * Keeps a growable cache of disposable double vectors that outlives each provider, so successive
 * providers from one factory reuse the same memory. Only one provider may be live at a time. Make
 * stores it, and the provider's Dispose clears that slot through ProviderDisposed so Make works
 * again. Each provider starts at cache slot 0 and takes the next slot on every GetVector call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math
{
    /// <summary>
    /// Buffer provider factory that creates a <see cref="ReusingBufferProvider"/>
    /// </summary>
    public sealed class ReusingBufferProviderFactory : IFactory<IBufferProvider>, IDisposable
    {
        private class ReusingBufferProvider : AbstractBufferProvider
        {
            private readonly ReusingBufferProviderFactory factory;
            /// <summary>
            /// Index of the next cache slot to hand out, so the n-th request of each provider
            /// reuses the n-th cached vector.
            /// </summary>
            private int nextVectorIndex;

            public ReusingBufferProvider(ReusingBufferProviderFactory factory)
            {
                this.factory = factory;
            }

            public override IVector<T> GetVector<T>(long length)
            {
                // The cache holds only double vectors. The cast below relies on this check.
                if( typeof(T) != typeof(double) )
                {
                    throw new NotSupportedException("Only double vectors can be created");
                }

                return (IVector<T>)GetDoubleVector(length);
            }

            private IVector<double> GetDoubleVector(long length)
            {
                // Check if there is a vector in the cache:
                if( nextVectorIndex < factory.vectors.Count )
                {
                    var disVector = factory.vectors[nextVectorIndex];

                    // Exchange cached vector if the cached vector is too small:
                    if( disVector.Length < length )
                    {
                        // A slot smaller than the request is replaced by a vector of the requested
                        // length, and later providers inherit the bigger vector.
                        disVector.Dispose();
                        disVector = Vectors.NewDisposableDoubleVector(length);
                        factory.vectors[nextVectorIndex] = disVector;
                    }

                    // Move to next vector:
                    nextVectorIndex++;

                    // Return a part of the cached vector if the cached vector is too long:
                    if( disVector.Length <= length )
                    {
                        return disVector;
                    }
                    else
                    {
                        // Used when the cached vector is longer than requested; a 100-long slot
                        // serving a 60-long request returns GetPartial(0, 60).
                        return disVector.GetPartial(0, length);
                    }
                }
                else if( nextVectorIndex == factory.vectors.Count )
                {
                    // Allocate new vector
                    var disVector = Vectors.NewDisposableDoubleVector(length);
                    // The cache is exhausted, so the new vector is appended and slot indices stay
                    // in step with nextVectorIndex.
                    factory.vectors.Add(disVector);
                    nextVectorIndex++;
                    return disVector;
                }
                else
                {
                    throw new NotSupportedException("Disposable vector cache is invalid");
                }
            }

            public override ISparseMatrix<T> GetSparseMatrix<T>(long rows, long columns)
            {
                // Sparse matrices are not cached.
                return Matrices.NewSparseMatrix<T>(rows, columns);
            }

            public override void Dispose()
            {
                base.Dispose();
                // Frees the factory's single-provider slot, while the cached vectors stay alive
                // for the next provider.
                factory.ProviderDisposed();
            }
        }

        // stored, mutable provider
        private ReusingBufferProvider currentProvider;

        // grow-able cache
        private List<IDisposableVector<double>> vectors = new List<IDisposableVector<double>>();

        public IBufferProvider Make()
        {
            if( currentProvider != null )
            {
                throw new NotSupportedException("Only one reusing buffer provider may be allocated at a time");
            }

            currentProvider = new ReusingBufferProvider(this);
            return currentProvider;
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        ~ReusingBufferProviderFactory()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes the live provider first, which clears currentProvider through ProviderDisposed,
        /// and then every cached vector.
        /// </summary>
        private void Dispose(bool disposing)
        {
            // Dispose all factory-static resources
            if( currentProvider != null )
            {
                currentProvider.Dispose();
            }

            foreach( var vector in vectors )
            {
                vector.Dispose();
            }
        }

        private void ProviderDisposed()
        {
            currentProvider = null;
        }
    }
}
