using System;
using System.Linq;
using SysMath = System.Math;

namespace WELSATRO.Analysis.Markovian.Transient
{
	/// <summary>		
	/// This class is an adaptation of the Fox-Glynn algorithm. This class determines the interesting statistical points in the Poisson distrbution. 
	/// except for some extra features created specifically for pBDNs.
	/// </summary>
	unsafe abstract class AbstractPoissonProbabilityCalculator : IUniformizationWeights<double>
	{
		/// <summary>
		/// The minimum precision that can be specified.
		/// </summary>
		const double MinimumTolerance = 0.00000000000000000000000000000000000000000000000001; // 10^{-50};

		/// <summary>
		/// The vector sizes allocated on the stack.
		/// </summary>
		const double VectorOnStackSize = 10000;

		#region Precomputed constants for speed - dependent on the precision parameters selected in Fox Glynn.
		/// The multiplier for the left and right bounds of the Poisson distribution
		const long Mw = 30;

		/// The addition for the left and right bounds of the Poisson distribution.
		const long Ma = 44;

		/// The order multiplier for the left and right bounds relative to the precision.
		const long Ms = 21;
		#endregion

		#region Properties
		/// <summary>
		/// Returns the multiplication factor that must be applied to all
		/// U-Weights to normalize them.
		/// </summary>
		public abstract double NormalizationFactor
		{
			get;
		}

		/// <summary>
		/// The mean of the Poisson distribution.
		/// </summary>
		protected long Mean
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns the Pr(X &lt;= Start), where Start is the left truncation point.
		/// </summary>
		protected double LeftTailCdf
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns the Pr(x &gt;= End), where End is the right truncation point.
		/// </summary>
		protected double RightTailCdf
		{
			get;
			private set;
		}

		/// <summary>
		/// The non-scaled weights of the Poisson distribution.
		/// </summary>
		protected double[] Weights
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns the left truncation point.
		/// </summary>
		protected long Start
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns the right truncation point.
		/// </summary>
		protected long End
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns the left truncation point.
		/// </summary>
		public virtual long LeftTruncation
		{
			get
			{
				return Start;
			}
		}

		/// <summary>
		/// Gets the right truncation point.
		/// </summary>
		public virtual long RightTruncation
		{
			get
			{
				return End;
			}
		}
		#endregion

		#region Constructor
		/// <summary>
		/// Computes the weights of the Poisson probability mass function. The following properties are then calculated:
		/// Weights
		/// Mean
		/// Start
		/// End
		/// LeftTailCdf
		/// RightTailCdf
		/// </summary>
		/// <param name="alpha">The maximum outgoing rate.</param>
		/// <param name="time">The amount of time that has elapsed.</param>
		/// <param name="tolerance">Specifies the precision of the distribution.</param>
		public AbstractPoissonProbabilityCalculator(double alpha, double time, double tolerance)
		{
			// Virtual members run here before any derived constructor body, so overrides must not
			// depend on fields set by derived constructors.
			this.CalculateWeights(alpha * time, tolerance);
		}
		#endregion

		#region Abstract methods
		/// <summary>
		/// Returns the requested weight.
		/// </summary>
		/// <param name="n">The time of the weight desired.</param>
		/// <returns>Pr(X = n)</returns>
		public abstract double GetWeight(long n);

		/// <summary>
		/// Returns the requested right tail weight.
		/// </summary>
		/// <param name="n">The time of the right tail weight desired.</param>
		/// <returns>Pr(X &gt; n)</returns>
		public abstract double GetRightTailWeight(long n);

		/// <summary>
		/// Returns the truncation tolerance.
		/// </summary>
		/// <param name="specifiedTolerance">The specified tolerance.</param>
		/// <param name="leftTolerance">The left truncation tolerance.</param>
		/// <param name="rightTolerance">The right truncation tolerance.</param>
		protected abstract void GetTruncationTolerance(double specifiedTolerance, out double leftTolerance, out double rightTolerance);

		/// <summary>
		/// Post processes the weights.
		/// </summary>
		/// <param name="tWeights">
		/// The scaled, unnormalized weights.
		/// </param>
		/// <param name="tStart">
		/// A <see cref="System.Int64"/>
		/// </param>
		/// <param name="tSize">
		/// A <see cref="System.Int64"/>
		/// </param>
		/// <param name="totalWeight">
		/// A <see cref="System.Double"/>
		/// </param>
		protected abstract void PostProcessWeights(double* tWeights, long tStart, long tSize, double totalWeight);
		#endregion

		/// <summary>
		/// Calculates the weights of the Poisson distribution.
		/// </summary>
		/// <param name="lambda">The max outgoing rate * time.</param>
		/// <param name="tolerance">The specified tolerance.</param>
		void CalculateWeights(double lambda, double tolerance)
		{
			// Tolerances below 10^-50, including zero and negative values, are raised to 10^-50.
			if (tolerance < MinimumTolerance)
			{
				tolerance = MinimumTolerance;
			}

			var tM = (long)lambda;
			this.Mean = tM;

			// Calculate the size of the array that should be allocated.
			var tSize = (long)(SysMath.Sqrt(lambda) * Mw) + Ma;

			// Determine the left and right bounds of the poisson distribution
			var tStart = SysMath.Max(tM + Ms - tSize / 2, 0);

			// Windows of up to 10000 doubles (80 KB) are allocated on the stack; larger ones are
			// pinned heap arrays.
			if (tSize <= VectorOnStackSize)
			{
				var tWeights = stackalloc double[(int)tSize];
				var tTotalWeight = this.CalculateWeightsUsafe(lambda, tolerance, tM, tStart, tWeights, tSize);
				// PostProcessWeights must run here because tWeights is only valid inside this
				// frame.
				this.PostProcessWeights(tWeights, tStart, tSize, tTotalWeight);
			}
			else
			{
				// The array is pinned only for this block, so the pointer must not be kept after
				// PostProcessWeights returns.
				fixed (double* tWeights = new double[tSize])
				{
					var tTotalWeight = this.CalculateWeightsUsafe(lambda, tolerance, tM, tStart, tWeights, tSize);
					this.PostProcessWeights(tWeights, tStart, tSize, tTotalWeight);
				}
			}
		}

		/// <summary>
		/// Calculates the Poisson probabilities.
		/// </summary>
		/// <param name="lambda">The maximum outgoing rate times the amount of time that has passed.</param>
		/// <param name="tolerance">The specified precision.</param>
		double CalculateWeightsUsafe(double lambda, double tolerance, long m, long tStart, double* tWeights, long tSize)
		{
			// The mode sits at offset m - tStart, which stays below tSize/2 because tStart >= m +
			// 21 - tSize/2. For example, lambda 10000 gives tSize 3044, tStart 8499 and offset
			// 1501.
			var i = m - tStart;

			// The probabilities are scaled down during the computation below with this value.
			// This is done to prevent underflow during the computation.
			tWeights[i] = SysMath.Pow(2.0, 176.0);

			for (i = m - tStart; i > 0; i--)
			{
				// Walks down from the mode using p(k-1) = p(k) * k / lambda.
				tWeights[i - 1] = tWeights[i] * (i + tStart) / lambda;
			}

			for (i = m - tStart + 1; i < tSize; i++)
			{
				// Walks up using p(k) = p(k-1) * lambda / k. With lambda 0, every weight above
				// index 0 becomes 0.
				tWeights[i] = lambda * tWeights[i - 1] / (i + tStart);
			}

			// Calculate the sum, W, to prevent overflow, we start from the small numbers
			var tW = 0.0;
			// Both partial sums run from a tail toward the mode, so small terms are added before
			// large ones and less is lost to rounding.
			for (i = 0; i < m - tStart; i++)
			{
				tW += tWeights[i];
			}

			// Recall that we want to start from the small numbers
			var tTotalWeight = 0.0;
			for (i = tSize - 1; i >= m - tStart; i--)
			{
				tTotalWeight += tWeights[i];
			}

			// Calculate the sum
			tW += tTotalWeight;

			double tLeftCriticalMaxTolerance, tRightCriticalMaxTolerance;
			// The tolerances are relative: each threshold below is a multiple of the scaled total
			// tW.
			GetTruncationTolerance(tolerance, out tLeftCriticalMaxTolerance, out tRightCriticalMaxTolerance);

			// Find the left truncation point
			long j = 0;
			var tTailCdf = tWeights[j];

			// Calculate the left weights
			var tThreshold = tLeftCriticalMaxTolerance * tW;
			// Start is the first index at which the cumulative left sum reaches the threshold. A
			// zero threshold stops at index 0.
			while (tTailCdf < tThreshold)
			{
				tTailCdf += tWeights[++j];
			}

			// Calculate the left truncation point and the left tail
			this.Start = j + tStart;
			// LeftTailCdf is a scaled sum that includes the weight at Start and is not divided by
			// tW.
			this.LeftTailCdf = tTailCdf;

			// Find the right truncation point
			j = tSize - 1;
			tTailCdf = tWeights[j];

			// Calculate the right weights
			tThreshold = tRightCriticalMaxTolerance * tW;
			while (tTailCdf < tThreshold)
			{
				tTailCdf += tWeights[--j];
			}

			// Calculate the right truncation point and the right tail
			this.End = j + tStart;
			// RightTailCdf is likewise scaled and includes the weight at End.
			this.RightTailCdf = tTailCdf;

			// This is allocated empty once Start and End are known, and PostProcessWeights fills
			// it.
			this.Weights = new double[this.End - this.Start + 1];

			// This is the scaled total of the whole window, used to normalize the weights.
			return tW;
		}
	}
}
