/*
 * Represents a matrix as a weighted sum of same-sized matrices, and answers structural queries by
 * applying them to each term. Slicing, masking and block splitting run the same operation on every
 * term and keep each weight. The results are then rebuilt as a new combination through
 * Matrices.LinearCombination. The term list is exposed as this object's own IList, so additions,
 * insertions and replacements pass a size check first. An optional index marks one term as a
 * DiagonalMatrix, which lets masking and diagonal extraction take shortcuts; it is set through
 * IndexOfDiagonal, for example by ToMatrixWithDiagonal with safe set to false.
 */
using System;
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Math.Exceptions;
using WELSATRO.Analysis.Common.Math.Operations;
using WELSATRO.Analysis.Common.Math.Operations.Marker;
using WELSATRO.Analysis.Common.Math.Vector;
using System.Linq;

namespace WELSATRO.Analysis.Common.Math.Matrix
{
    /// <summary>
    /// Element arithmetic is not done here; this base keeps the terms and the dimensions, which are
    /// fixed at construction and which every term must match.
    /// </summary>
    internal abstract class LinearCombinationMatrix<T> : AbstractMatrix<T>, ILinearCombinationMatrix<T>, IList<IWeightedMatrix<T>>
    {
        private readonly long rows;
        private readonly long columns;
        /// <summary>
        /// Owned list, filled from a copy of the caller's sequence in the constructor, so later
        /// changes to that sequence do not reach it.
        /// </summary>
        private readonly IList<IWeightedMatrix<T>> terms;

        public override bool IsZero
        {
            // Only the matrices are checked, not the weights: a term with weight 0 and a non-zero
            // matrix makes this false, and an empty term list gives true because All is true on no
            // items.
            get { return terms.All(i => i.Matrix.IsZero); }
        }

        /// <summary>
        /// -1 means no term is marked as diagonal; otherwise this is the position in terms of a
        /// DiagonalMatrix term.
        /// </summary>
        private int indexOfDiagonal = -1;

        protected LinearCombinationMatrix(OperationContext operationContext, long rows, long columns)
            : base(operationContext)
        {
            this.rows = rows;
            this.columns = columns;
            terms = new List<IWeightedMatrix<T>>();
        }

        protected LinearCombinationMatrix(
            OperationContext operationContext, long rows, long columns, IEnumerable<IWeightedMatrix<T>> matrices)
            : base(operationContext)
        {
            this.rows = rows;
            this.columns = columns;
            // Building the list here enumerates exactly once any lazy Select passed in, such as
            // the ones built by GetPartial and Split.
            terms = new List<IWeightedMatrix<T>>(matrices);

            foreach (var matrix in terms)
            {
                // Throws LengthMismatchException at the first term whose size is not rows by
                // columns, so no object is returned in that case.
                ThrowIfInvalidSizeTerm(matrix);
            }
        }

        public override long Rows
        {
            get { return rows; }
        }

        public override long Columns
        {
            get { return columns; }
        }

        public override IMatrix<T> GetPartial(
            long rowStartIndex, long columnStartIndex, long rowLength, long columnLength,
            long rowStride = 1, long columnStride = 1)
        {
            // Each term is cut with the same start, length and stride, so the weighted sum of the
            // cuts equals the cut of the sum; the weights carry over unchanged.
            var newTerms =
                terms.Select(
                    term =>
                        Matrices.WithWeight(
                            term.Matrix.GetPartial(rowStartIndex, columnStartIndex, rowLength, columnLength, rowStride, columnStride), term.Weight));

            // Uses the overload that passes OperationContext.Default rather than this matrix's
            // context, and the new combination has no diagonal index set.
            return Matrices.LinearCombination<T>(rowLength, columnLength, newTerms);
        }

        public override IMatrix<T> GetPartial(PartialMask mask)
        {
            // The general path masks every term. It runs when no diagonal term is marked, or when
            // the mask holds the Diagonal flag together with other flags, so the diagonal term is
            // masked like the rest.
            if (indexOfDiagonal < 0 || (mask & PartialMask.Diagonal) != 0 && mask != PartialMask.Diagonal)
            {
                var newTerms = terms.Select(term => Matrices.WithWeight(term.Matrix.GetPartial(mask), term.Weight));
                return Matrices.LinearCombination<T>(rows, columns, newTerms);
            }

            // From here a diagonal term is marked, and the mask is either exactly Diagonal or
            // lacks the Diagonal flag.
            switch (mask)
            {
                case PartialMask.Diagonal:
                    {
                        var term = terms[indexOfDiagonal];
                        // With weight exactly 1, the stored diagonal matrix is itself the result,
                        // with no wrapper. Any other weight, e.g. 2.5, gives a one-term
                        // combination that keeps that weight.
                        if (term.Weight == 1)
                        {
                            return term.Matrix;
                        }
                        return
                            Matrices.LinearCombination<T>(rows, columns, new[] { term });
                    }

                case PartialMask.OffDiagonal:
                    {
                        // Only the diagonal term is dropped; the remaining terms are passed on
                        // whole, unmasked and with their weights.
                        var newTerms = terms.Where((t, i) => i != indexOfDiagonal);
                        return Matrices.LinearCombination<T>(rows, columns, newTerms);
                    }

                default:
                    {
                        // The mask lacks the Diagonal flag here, so the diagonal term is left out
                        // and every other term is masked.
                        var newTerms =
                            terms.Where((t, i) => i != indexOfDiagonal).Select(
                                term => Matrices.WithWeight(term.Matrix.GetPartial(mask), term.Weight));
                        return Matrices.LinearCombination<T>(rows, columns, newTerms);
                    }
            }
        }

        public override IVector<T> GetDiagonal()
        {
            // The shortcut needs a marked diagonal term of weight exactly 1, whose own diagonal is
            // then the answer. In every other case, including a weight of 2, the base class
            // computes the diagonal.
            if (IndexOfDiagonal > -1)
            {
                var diagonalTerm = terms[indexOfDiagonal];
                if (diagonalTerm.Weight == 1)
                {
                    return diagonalTerm.Matrix.GetDiagonal();
                }
            }

            return base.GetDiagonal();
        }

        public override IBlockMatrix<T> Split(long[] rowBlockLength, long[] columnBlockLength)
        {
            // Every term is split once up front with the same block lengths, so block (i, j) of
            // each term covers the same rows and columns.
            var splitMatrices = terms.Select(term => term.Matrix.Split(rowBlockLength, columnBlockLength)).ToArray();
            var blocks = new IMatrix<T>[rowBlockLength.Length, columnBlockLength.Length];

            for (int i = 0; i < rowBlockLength.Length; i++)
            {
                for (int j = 0; j < columnBlockLength.Length; j++)
                {
                    // Example: two terms split into row blocks {2, 3} and one column block {5}
                    // give a 2 by 1 grid, each cell a two-term combination of the matching blocks
                    // with the original weights.
                    var weightedBlocks = new IWeightedMatrix<T>[terms.Count];
                    for (int t = 0; t < terms.Count; t++)
                    {
                        weightedBlocks[t] = Matrices.WithWeight(splitMatrices[t].GetBlock(i, j), terms[t].Weight);
                    }

                    var linearCombination =
                        Matrices.LinearCombination<T>(rowBlockLength[i], columnBlockLength[j], weightedBlocks);
                    blocks[i, j] = linearCombination;
                }
            }

            return Matrices.FromBlocks(blocks);
        }

        public override IMatrix<T> ToMatrixWithDiagonal(IVector<T> diagonal, bool safe = true)
        {
            // Each existing term is wrapped anew with the same matrix and weight, so the list
            // passed on is separate from this object's terms.
            var newTerms = terms.Select(term => Matrices.WithWeight(term.Matrix, term.Weight)).ToList();
            // The added diagonal term has weight 1 and is last in the list.
            newTerms.Add(Matrices.WithWeight<T>(new DiagonalMatrix<T>(OperationContext, diagonal)));
            
            var matrix = Matrices.LinearCombination<T>(rows, columns, newTerms, OperationContext);

            // With safe set to false, the new diagonal is marked so later masking and GetDiagonal
            // calls on the result can use it. This is refused when this combination already has a
            // marked diagonal, and that check runs after the new matrix is built.
            if (!safe)
            {
                if (indexOfDiagonal >= 0) throw new ArgumentException("There is a diagonal already, only safe operation is possible", "safe");
                // Count - 1 is the diagonal appended above; the setter checks that it is a
                // DiagonalMatrix.
                matrix.IndexOfDiagonal = newTerms.Count - 1;
            }

            return matrix;
        }

        public IEnumerator<IWeightedMatrix<T>> GetEnumerator()
        {
            return terms.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// These explicit interface members are reached through Terms; additions are size-checked
        /// so every term stays rows by columns.
        /// </summary>
        void ICollection<IWeightedMatrix<T>>.Add(IWeightedMatrix<T> item)
        {
            ThrowIfInvalidSizeTerm(item);
            terms.Add(item);
        }

        private void ThrowIfInvalidSizeTerm(IWeightedMatrix<T> item)
        {
            if (item.Matrix.Rows != rows || item.Matrix.Columns != columns)
            {
                throw new LengthMismatchException();
            }
        }

        /// <summary>
        /// Returns this object, not the inner list, so edits made through Terms pass the size
        /// checks in Add, Insert and the indexer.
        /// </summary>
        public IList<IWeightedMatrix<T>> Terms
        {
            get { return this; }
        }

        public int IndexOfDiagonal
        {
            get { return indexOfDiagonal; }
            // Example: -1 clears the mark and -2 throws. With three terms, 3 throws as out of
            // bounds, and 1 throws ArgumentException unless terms[1] holds a DiagonalMatrix.
            set
            {
                if (value < 0)
                {
                    if (value != -1) throw new IndexOutOfRangeException("Only -1 is allowed as a negative index.");
                }
                else if (value >= terms.Count)
                    throw new IndexOutOfRangeException("Value is out of bounds.");
                else if (!(terms[value].Matrix is DiagonalMatrix<T>))
                    throw new ArgumentException("The matrix is not diagonal.");

                indexOfDiagonal = value;
            }
        }

        void ICollection<IWeightedMatrix<T>>.Clear()
        {
            terms.Clear();
        }

        bool ICollection<IWeightedMatrix<T>>.Contains(IWeightedMatrix<T> item)
        {
            return terms.Contains(item);
        }

        void ICollection<IWeightedMatrix<T>>.CopyTo(IWeightedMatrix<T>[] array, int arrayIndex)
        {
            terms.CopyTo(array, arrayIndex);
        }

        bool ICollection<IWeightedMatrix<T>>.Remove(IWeightedMatrix<T> item)
        {
            return terms.Remove(item);
        }

        int ICollection<IWeightedMatrix<T>>.Count
        {
            get
            {
                return terms.Count;
            }
        }

        bool ICollection<IWeightedMatrix<T>>.IsReadOnly
        {
            get { return false; }
        }

        int IList<IWeightedMatrix<T>>.IndexOf(IWeightedMatrix<T> item)
        {
            return terms.IndexOf(item);
        }

        void IList<IWeightedMatrix<T>>.Insert(int index, IWeightedMatrix<T> item)
        {
            ThrowIfInvalidSizeTerm(item);
            terms.Insert(index, item);
        }

        void IList<IWeightedMatrix<T>>.RemoveAt(int index)
        {
            terms.RemoveAt(index);
        }

        IWeightedMatrix<T> IList<IWeightedMatrix<T>>.this[int index]
        {
            get { return terms[index]; }
            set
            {
                // Replacing a term goes through the same size check as Add and Insert.
                ThrowIfInvalidSizeTerm(value);
                terms[index] = value;
            }
        }
    }
}
