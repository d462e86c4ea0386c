/*
 * Supplies truncation points, normalization factor, per-step and right-tail weights to
 * uniformization.
 */
namespace WELSATRO.Analysis.Markovian.Transient
{
    internal interface IUniformizationWeights<T>
    {
        long LeftTruncation { get; }

        long RightTruncation { get; }

        T NormalizationFactor { get; }

        T GetWeight(long n);

        T GetRightTailWeight(long n);
    }
}
