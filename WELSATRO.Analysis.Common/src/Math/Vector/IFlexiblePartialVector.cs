/*
 * View onto an original vector with a start index and stride that SetPartial can move after
 * creation.
 */
using System;

namespace WELSATRO.Analysis.Common.Math.Vector {
    public interface IFlexiblePartialVector<T>: IVector<T> {
        
        IVector<T> OriginalVector { get; }

        long StartIndex { get; }

        long Stride { get; }

        void SetPartial(long startIndex, long length, long stride = 1);
    }
}
