/*
 * Represents a square matrix whose diagonal is the given vector and whose other entries are
 * default(T). It reads and writes through that vector without storing a separate array, so the
 * matrix and the vector share their data.
 */
using System;
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Vector;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    /// <summary>
    ///     Diagonal matrix
    /// </summary>
    internal class DiagonalMatrix<T> : AbstractMatrix<T>
    {
        #region Fields

        /// <summary>
        /// Both dimensions come from this vector's length; a vector of length 3 gives a 3 by 3
        /// matrix.
        /// </summary>
        protected readonly IVector<T> vector;

        #endregion

        #region Constructor

        /// <summary>
        ///     Create diagonal matrix from vector
        /// </summary>
        public DiagonalMatrix(OperationContext operationContext, IVector<T> vector)
            : base(operationContext)
        {
            this.vector = vector;
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Number of rows
        /// </summary>
        public override long Rows
        {
            get { return vector.Length; }
        }

        /// <summary>
        ///     Number of columns
        /// </summary>
        public override long Columns
        {
            get { return vector.Length; }
        }

        #endregion

        #region Methods

        public override T this[long rowIndex, long columnIndex]
        {
            // Off-diagonal entries are default(T) and are not stored anywhere.
            get { return rowIndex == columnIndex ? vector[rowIndex] : default(T); }
            set
            {
                if (rowIndex != columnIndex)
                {
                    // Writing default(T) off the diagonal is accepted and ignored, since the entry
                    // already has that value. Any other value throws.
                    if (!EqualityComparer<T>.Default.Equals(value, default(T)))
                    {
                        throw new ArgumentException("Only diagonal elements can be changed in a diagonal matrix");
                    }
                    return;
                }
                vector[rowIndex] = value;
            }
        }

        public override IMatrix<T> GetPartial(PartialMask mask)
        {
            // Any mask that includes the diagonal returns the whole matrix, because it has no
            // off-diagonal values to remove. Otherwise the result is a null matrix of the same
            // size.
            if ((mask & PartialMask.Diagonal) != 0)
            {
                return this;
            }
            return Matrices.Null<T>(vector.Length, vector.Length);
        }

        public override IVector<T> GetDiagonal()
        {
            // Returns the backing vector itself, so changes made through it show up in this
            // matrix.
            return vector;
        }

        #endregion
    }
}
