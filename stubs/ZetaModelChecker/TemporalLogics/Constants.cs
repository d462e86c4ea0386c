// Stand-in for ZetaModelChecker (not available): constant providers and mathematical constants.
// Written from the analysis library's callers.
using PeterO.Numbers;
using ZetaModelChecker.TemporalLogics.Arithmetic.ExpressionTree;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace ZetaModelChecker.TemporalLogics.Arithmetic
{
    /// <summary>Makes the constants of one number kind.</summary>
    public interface IConstantProvider
    {
        Expression Zero();

        Expression One();

        Expression Value(double value);
    }

    public static class ConstantProvider
    {
        /// <summary>Double constants.</summary>
        public static readonly IConstantProvider Double = new DoubleProvider();

        /// <summary>High-precision (<see cref="EFloat"/>) constants.</summary>
        public static readonly IConstantProvider HighPrecision = new HighPrecisionProvider();

        private sealed class DoubleProvider : IConstantProvider
        {
            public Expression Zero() => ConstantZero.Instance;

            public Expression One() => ConstantValue.Create(1.0);

            public Expression Value(double value) => ConstantValue.Create(value);
        }

        private sealed class HighPrecisionProvider : IConstantProvider
        {
            public Expression Zero() => ConstantBigZero.Instance;

            public Expression One() => ConstantValue.Create(EFloat.One);

            public Expression Value(double value) => ConstantValue.Create(EFloat.FromDouble(value));
        }
    }

    /// <summary>Mathematical constants to 2000 bits.</summary>
    public static class Constants
    {
        private static readonly EContext Context = EContext.ForPrecision(2000);

        public static readonly EFloat Pi = EFloat.PI(Context);

        public static readonly EFloat Sqrt2 = EFloat.FromInt32(2).Sqrt(Context);
    }
}
