/*
 * Represents a size by size identity matrix of doubles using only the size. It works out each
 * entry from its indexes and does not store any values.
 */
using System;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    /// <summary>
    ///     Identity matrix
    /// </summary>
    internal class IdentityMatrix : AbstractMatrix<double>
    {
        #region Fields

        private readonly long size;

        #endregion

        #region Properties

        /// <summary>
        /// Reports true without checking any entries, since the indexer cannot change.
        /// </summary>
        public override bool IsIdentity
        {
            get { return true; }
        }

        #endregion

        #region Constructor

        public IdentityMatrix(OperationContext operationContext, long size)
            : base(operationContext)
        {
            this.size = size;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Number of rows
        /// </summary>
        public override long Rows
        {
            get { return size; }
        }

        /// <summary>
        ///     Number of columns
        /// </summary>
        public override long Columns
        {
            get { return size; }
        }

        #endregion

        #region Methods

        public override double this[long rowIndex, long columnIndex]
        {
            // Only positions with equal indexes are 1.0. No bounds check is made here, so any
            // index pair gets an answer.
            get { return rowIndex == columnIndex ? 1.0 : 0.0; }
            // The entries are fixed by the rule above, so every write throws.
            set { throw new OperationNotSupportedException(); }
        }

        #endregion
    }
}
