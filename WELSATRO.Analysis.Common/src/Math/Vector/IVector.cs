/*
 * Common vector contract: indexed by long, enumerable, and viewable as strided partials or blocks.
 * Most operations come in two forms: one returns a new vector, the other writes into a given
 * target and returns it. Warning 659 is disabled for this file.
 */
#pragma warning disable 659

namespace WELSATRO.Analysis.Common.Math.Vector {
    using System.Collections.Generic;
    using WELSATRO.Analysis.Common.Math.Operations.Marker;

    /// <summary>
    /// Common interface for accessing vector objects.
    /// </summary>
    public interface IVector<T>: IEnumerable<T>, IOperable<T> {

        #region Property
        /// <summary>
        /// Indices are long, so a length is not bounded by the int range.
        /// </summary>
        long Length { get; }

        T this[long index] { get; set; }
        #endregion

        #region Partial vector operations
        /// <returns>a substructure</returns>
        IVector<T> GetPartial(long startIndex, long length, long stride = 1);

        /// <summary>
        /// Unlike GetPartial, the returned view can be re-aimed later through SetPartial.
        /// </summary>
        IFlexiblePartialVector<T> GetFlexiblePartial(long startIndex, long length, long stride = 1);

        IBlockVector<T> Split(long[] blockLengths);

        IBlockVector<T> WeakSplit(long[] blockLengths);
        #endregion

        #region Geometric operations
        /// <returns>A new vector with the result of the vector summing operation.</returns>
        IVector<T> Add(IVector<T> toAdd, double scaleFactor = 1.0);

        /// <returns>resultTarget</returns>
        IVector<T> Add(IVector<T> toAdd, IVector<T> resultTarget, double scaleFactor = 1.0);

        /// <returns>A new vector with the result of the vector scaling operation.</returns>
        IVector<T> Scale(double scaleFactor);

        /// <returns>resultTarget</returns>
        IVector<T> Scale(double scaleFactor, IVector<T> resultTarget);

        /// <returns>resultTarget</returns>
        IVector<T> Accumulate(IVector<T> resultTarget, double scaleFactor = 1.0);
        #endregion

        IVector<T> Clear();

        /// <summary>
        /// Overload taking a length; the matching operation clears only that many leading elements.
        /// </summary>
        IVector<T> Clear(long length);

        IVector<T> ElementwiseMultiply(IVector<T> otherVector);

        IVector<T> ElementwiseMultiply(IVector<T> otherVector, IVector<T> resultTarget);

        /// <summary>
        /// Writes into resultTarget with a scale factor that defaults to 1.0, as for Add and
        /// Accumulate.
        /// </summary>
        IVector<T> AccumulateElementwiseMultiply(IVector<T> otherVector, IVector<T> resultTarget, double scaleFactor=1.0);

        T ScalarProduct(IVector<T> otherVector);

        IVector<T> Clone();

        T Sum();

        T L1Norm();
    }
}
