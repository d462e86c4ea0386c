using WELSATRO.Analysis.Common.Factory;

namespace WELSATRO.Analysis.Common.Math
{
    /// <summary>
    /// Buffer provider factory that creates a <see cref="DisposingBufferProvider"/>
    /// </summary>
    public sealed class DisposingBufferProviderFactory : IFactory<IBufferProvider>
    {
        /// <summary>
        /// Each call returns a new provider that the caller owns and must dispose.
        /// </summary>
        public IBufferProvider Make()
        {
            return new DisposingBufferProvider();
        }
    }
}
