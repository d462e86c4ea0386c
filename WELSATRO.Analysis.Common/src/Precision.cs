/*
 * Shared EFloat arithmetic context, preset to IEEE 754 binary128 and reassignable.
 */
using PeterO.Numbers;

namespace WELSATRO.Analysis.Common
{
    public static class Precision
    {
        public static EContext Context = EContext.Binary128;
    }
}
