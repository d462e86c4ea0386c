/*
 * Holds the factor matrices of a Kronecker product and reports the size of the product without
 * building it. Element access is left to subclasses, which read entries from the factors. The
 * instance also acts as a list of its own factors. That list allows replacing a factor by index,
 * but not adding or removing one. Partial views and splits are not supported and throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    /// <summary>
    ///     Kronecker matrix
    /// </summary>
    internal abstract class KroneckerMatrix<T> : AbstractMatrix<T>, IKroneckerMatrix<T>, IList<IMatrix<T>>
    {
        #region Fields

        private readonly long rows, columns;
        private readonly IMatrix<T>[] factors;

        #endregion

        #region Constructors

        protected KroneckerMatrix(OperationContext operationContext, IEnumerable<IMatrix<T>> factors)
            : base(operationContext)
        {
            // Copies the sequence into a private array, so later changes to the caller's
            // collection do not reach this matrix.
            this.factors = factors.ToArray();
            if (this.factors.Length == 0)
            {
                throw new ArgumentException("There must be at least one factor matrix", "factors");
            }

            // The product's size is the product of the factor sizes. Factors of size 2×3 and 4×5
            // give 8 rows and 15 columns.
            rows = this.factors.Aggregate(1L, (current, factor) => factor.Rows*current);
            columns = this.factors.Aggregate(1L, (current, factor) => factor.Columns*current);
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Number of rows
        /// </summary>
        public sealed override long Rows
        {
            get { return rows; }
        }

        /// <summary>
        ///     Number of columns
        /// </summary>
        public sealed override long Columns
        {
            get { return columns; }
        }

        public override bool IsZero
        {
            // A single zero factor makes every product entry zero.
            get { return factors.Any(i => i.IsZero); }
        }

        public override bool IsIdentity
        {
            // The product is the identity only when each factor is; this checks the flags, not the
            // values.
            get { return factors.All(i => i.IsIdentity); }
        }

        #endregion

        #region Methods

        public override IMatrix<T> GetPartial(long rowStartIndex, long columnStartIndex, long rowLength,
                                              long columnLength, long rowStride = 1, long columnStride = 1)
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

        public override bool SplitSupported
        {
            get { return false; }
        }

        #endregion

        #region IList implementations

        public IList<IMatrix<T>> Factors
        {
            // Returns this instance, so the list view and the matrix share the same factor array.
            get { return this; }
        }

        public IEnumerator<IMatrix<T>> GetEnumerator()
        {
            return ((IEnumerable<IMatrix<T>>) factors).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        void ICollection<IMatrix<T>>.Add(IMatrix<T> item)
        {
            throw new OperationNotSupportedException();
        }

        void ICollection<IMatrix<T>>.Clear()
        {
            throw new OperationNotSupportedException();
        }

        bool ICollection<IMatrix<T>>.Contains(IMatrix<T> item)
        {
            return factors.Contains(item);
        }

        void ICollection<IMatrix<T>>.CopyTo(IMatrix<T>[] array, int arrayIndex)
        {
            factors.CopyTo(array, arrayIndex);
        }

        bool ICollection<IMatrix<T>>.Remove(IMatrix<T> item)
        {
            throw new OperationNotSupportedException();
        }

        int ICollection<IMatrix<T>>.Count
        {
            // Uses LINQ Count on the array, which gives the number of factors.
            get { return factors.Count(); }
        }

        bool ICollection<IMatrix<T>>.IsReadOnly
        {
            // Reports false even though adding, removing and clearing throw; only the indexer
            // setter changes the list.
            get { return false; }
        }

        int IList<IMatrix<T>>.IndexOf(IMatrix<T> item)
        {
            return Array.IndexOf(factors, item);
        }

        void IList<IMatrix<T>>.Insert(int index, IMatrix<T> item)
        {
            throw new OperationNotSupportedException();
        }

        void IList<IMatrix<T>>.RemoveAt(int index)
        {
            throw new OperationNotSupportedException();
        }

        IMatrix<T> IList<IMatrix<T>>.this[int index]
        {
            get { return factors[index]; }
            // Rows and columns were worked out in the constructor and are not recomputed. A
            // replacement factor must keep the size of the factor it replaces.
            set { factors[index] = value; }
        }

        #endregion
    }
}
