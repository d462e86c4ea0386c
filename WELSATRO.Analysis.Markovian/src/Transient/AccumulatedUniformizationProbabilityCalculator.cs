namespace WELSATRO.Analysis.Markovian.Transient
{
	/// <summary>
	/// Works the same way as the UniformizationProbabilityCalculator, except that the weights
	/// are scaled slightly differently.
	/// </summary>
	unsafe class AccumulatedUniformizationProbabilityCalculator : AbstractPoissonProbabilityCalculator
	{
		/// <summary>
		/// The alpha (maximum outgoing rate) that was specified.
		/// </summary>
		private readonly double alpha;

		/// <summary>
		/// Returns the multiplicative factor that must be applied to the weighting factors.
		/// </summary>
		public override double NormalizationFactor
		{
			get { return alpha; }
		}

		/// <summary>
		/// Returns -1 since in this case we never left-truncate.
		/// </summary>
		public override long LeftTruncation
		{
			get { return -1; }
		}

		#region Constructor
		/// <summary>
		/// Computes the weights of the Poisson probability mass function.
		/// </summary>
		/// <param name="alpha">The maximum outgoing rate.</param>
		/// <param name="time">The amount of time that has elapsed.</param>
		/// <param name="tolerance">Specifies the precision of the distribution.</param>
		public AccumulatedUniformizationProbabilityCalculator(double alpha, double time, double tolerance)
			: base(alpha, time, tolerance)
		{
			// This is set only after the base constructor has already called the overrides, so
			// those overrides must not read alpha.
			this.alpha = alpha;
		}
		#endregion

		/// <summary>
		/// See AbstractPoissonProbabilityCalculator.
		/// </summary>
		public override double GetWeight(long n)
		{
			// The power n is weighted with Pr(X > n) = Pr(X >= n + 1). Weights hold Pr(X >= n),
			// not Pr(X = n). Below Start this is taken as 1, and above End as 0.
			n++;
			if (n < this.Start)
			{
				return 1;
			}
			else if (n > this.End)
			{
				return 0;
			}

			return this.Weights[n - this.Start];
		}

		/// <summary>
		/// See AbstractPoissonProbabilityCalculator.
		/// </summary>
		public override double GetRightTailWeight(long n)
		{
			// The two cases where there is truncation
			// left with no right truncation but right with left truncation.
			var tWeight = 0.0;
			var tAdd = 0.0;

			// The sum of the weights Pr(X > j) from n on is the sum of Pr(X >= j) from n + 1 on.
			n++;

			// Each index below Start contributes a weight of 1. For example, Start 5 and n 2 add
			// 3.
			if (n < this.Start)
			{
				// Compute how many steps there are which we have to count.
				tAdd = (this.Start - n);
				n = this.Start;
			}

			// Sums Pr(X >= j) from End down to n, small terms first. An n above End gives 0.
			for (var j = this.End; j >= n; j--)
			{
				tWeight += this.Weights[j - this.Start];
			}

			return tWeight + tAdd;
		}

		/// <summary>
		/// Returns the truncation tolerance.
		/// </summary>
		/// <param name="specifiedTolerance">The specified tolerance.</param>
		/// <param name="leftTolerance">The left truncation tolerance.</param>
		/// <param name="rightTolerance">The right truncation tolerance.</param>
		protected override void GetTruncationTolerance(double specifiedTolerance, out double leftTolerance, out double rightTolerance)
		{
			// A zero left tolerance stops the left search at the window's first index, so Start
			// equals tStart.
			leftTolerance = 0;
			rightTolerance = specifiedTolerance;
		}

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
		protected override void PostProcessWeights(double* tWeights, long tStart, long tSize, double totalWeight)
		{
			// This is the scaled sum strictly below Start.
			var tLeftSum = this.LeftTailCdf - tWeights[this.Start - tStart];

			// Now convert to weights
			for (var i = this.Start; i < this.Mean; i++)
			{
				// Below the mean, Pr(X >= i) is 1 minus the left sum, which keeps the subtracted
				// amount small.
				this.Weights[i - this.Start] = 1.0 - tLeftSum / totalWeight;
				tLeftSum += tWeights[i - tStart];
			}

			// Calculate the weights of the right side of the poisson distribution.
			var tRightSum = this.RightTailCdf - tWeights[this.End - tStart];

			// Now convert to weights
			for (var i = this.End; i >= this.Mean; i--)
			{
				// tRightSum starts as the scaled sum strictly above End. Adding downward gives
				// Pr(X >= i) directly, with small terms first.
				tRightSum += tWeights[i - tStart];

				this.Weights[i - this.Start] = tRightSum / totalWeight;
			}
		}
	}
}
