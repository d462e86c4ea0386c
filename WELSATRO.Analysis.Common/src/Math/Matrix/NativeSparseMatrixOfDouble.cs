/*
 * Wraps a double sparse matrix kept in unmanaged memory behind pointers. It exposes columns as
 * sequences of nonzero entries and hands out the raw buffer addresses. The memory is released
 * through the dispose pattern, either by Dispose or by the finalizer.
 */
namespace WELSATRO.Analysis.Common.Math.Matrix
{
    using WELSATRO.Analysis.Common.Math.Exceptions;
    using WELSATRO.Analysis.Common.Math.Operations;
    using System;
    using System.Collections;
    using System.Collections.Generic;

    internal unsafe partial class NativeSparseMatrixOfDouble : AbstractMatrix<double>, INativeSparseMatrix<double>
    {
        /// <summary>
        /// Dimensions are fixed at construction; the pointer fields below refer to unmanaged
        /// buffers rather than managed arrays.
        /// </summary>
        private readonly long rows;
        private readonly long columns;
        private readonly int* capacity;
        private readonly int* nonzeroCount;
        private readonly long** rowIndices;
        private readonly double** values;
        private bool singleBuffer;

        public override long Rows
        {
            get
            {
                return this.rows;
            }
        }

        public override long Columns
        {
            get
            {
                return this.columns;
            }
        }

        /// <summary>
        /// Runs lazily: the nonzero count is read once when enumeration starts, and each entry
        /// comes as a row index and value pair.
        /// </summary>
        public IEnumerable<KeyValuePair<long, double>> GetColumnEnumerable(long columnIndex)
        {
            int nonzeroCount = this.GetNonzeroCount(columnIndex);

            for (int i = 0; i < nonzeroCount; i++)
            {
                yield return this.GetNonzeroElement(columnIndex, i);
            }
        }

        public void Dispose()
        {
            this.Dispose(true);

            // Once disposed explicitly, the finalizer has nothing left to release, so it is
            // suppressed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Wraps the addresses held in the fields without copying the data they point to.
        /// </summary>
        public void GetPointers(out IntPtr outNonzeroCount, out IntPtr outRowIndices, out IntPtr outValues)
        {
            outNonzeroCount = new IntPtr(this.nonzeroCount);
            outRowIndices = new IntPtr(this.rowIndices);
            outValues = new IntPtr(this.values);
        }

        /// <summary>
        /// Covers objects never disposed explicitly, taking the Dispose(false) route.
        /// </summary>
        ~NativeSparseMatrixOfDouble()
        {
            this.Dispose(false);
        }
    }
}
