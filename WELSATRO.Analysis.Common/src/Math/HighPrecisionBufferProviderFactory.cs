using WELSATRO.Analysis.Common.Factory;

namespace WELSATRO.Analysis.Common.Math
{
    /// <summary>
    /// Buffer provider factory that creates a <see cref="HighPrecisionBufferProvider"/>
    /// </summary>
    public sealed class HighPrecisionBufferProviderFactory : IFactory<IBufferProvider>
    {
        /// <summary>
        /// Each call returns a new, independent provider; providers share no state.
        /// </summary>
        public IBufferProvider Make()
        {
            return new HighPrecisionBufferProvider();
        }
    }
}
