/*
 * Adapts a delegate to IFactory<T>, so each Make call runs the delegate again. Whether a new
 * object is produced depends only on the delegate.
 */
using System;

namespace WELSATRO.Analysis.Common.Factory
{
    public static class Factory
    {
        public static IFactory<T> Func<T>(Func<T> func)
        {
            return new FuncFactory<T>(func);
        }
    }

    class FuncFactory<T> : IFactory<T>
    {
        readonly Func<T> func;

        public FuncFactory(Func<T> func)
        {
            this.func = func;
        }

        #region IFactory<T> Members

        public T Make()
        {
            return func();
        }

        #endregion
    }
}
