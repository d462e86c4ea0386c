/*
 * Vector that must be disposed; its Clone returns a disposable vector too.
 */
using System;

namespace WELSATRO.Analysis.Common.Math.Vector {
    public interface IDisposableVector<T>: IVector<T>, IDisposable {

        new IDisposableVector<T> Clone();

    }

}
