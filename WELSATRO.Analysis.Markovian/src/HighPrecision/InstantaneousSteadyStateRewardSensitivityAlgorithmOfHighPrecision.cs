namespace WELSATRO.Analysis.Markovian.HighPrecision
{
	using Analysis.Common.Algorithm;
	using Analysis.Common.Algorithm.Metadata;
	using Analysis.Common.Factory;
	using Analysis.Common.Math;
	using Analysis.Common.Math.Matrix;
	using Analysis.Common.Math.Vector;

	using EContext = PeterO.Numbers.EContext;
	using EFloat = PeterO.Numbers.EFloat;

	/// <summary>
	/// Calculates sensitivity of steady-state probabilities relative to the reward vector provided.
	/// </summary>
	public class InstantaneousSteadyStateRewardSensitivityAlgorithmOfHighPrecision : AbstractAlgorithm
	{
		/// <summary>
		/// The <code>EContext</code> object used for operation's precision.
		/// </summary>
		[Input]
		public EContext PrecisionContext { get; set; }

		/// <summary>
		/// A vector containing a precomputed steady-state probability.
		/// </summary>
		[Input]
		public IVector<EFloat> StateProbabilityVector { get; set; }

		/// <summary>
		/// The generator matrix being analyzed.
		/// </summary>
		[Input]
		public IMatrix<EFloat> GeneratorMatrix { get; set; }

		/// <summary>
		/// The reward-derived generator matrix. It has to consist of all zero entries except for the diagonal having only -1 and 1 values.
		/// </summary>
		[Input]
		public IMatrix<EFloat> DerivedGeneratorMatrix { get; set; }

		/// <summary>
		/// Allows to override object references used in solving the problem with custom representations.
		/// </summary>
		[Dependency]
		public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

		/// <summary>
		/// Buffer provider used internally to perform some calculations.
		/// </summary>
		[Dependency]
		public IBufferProvider BufferProvider { get; set; }

		/// <summary>
		/// Sensititivity/derivative of probabilities relative to the reward vector.
		/// </summary>
		[Output]
		public IVector<EFloat> SensitivityVector { get; private set; }

		/// <summary>
		/// For internal use. Outer-dependency solution algorithm for the linear equation problem. Might be lazily constructed during the first execution.
		/// The result member vector of LinearEquationSolver should not be empty on the first run -- it has to be seeded with initial values for the solver.
		/// </summary>
		[Dependency]
		[ProvidedInputs(new[] { "Matrix", "RightVector" })]
		public ILinearEquationSolver<EFloat> LinearEquationSolver { get; set; }

		#pragma warning disable 1591
		protected override void DoExecute()
		{
			using (var bufferProvider = BufferProviderFactory.Make())
			{
				ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating right side...");
				var rhs = bufferProvider.GetCompatibleVector(StateProbabilityVector);
				// The right-hand side is -(D p), where p is the steady-state vector and D the
				// reward-derived matrix.
				DerivedGeneratorMatrix.MultiplyFromLeft(StateProbabilityVector, rhs);
				rhs.Scale(-1);
				CancellationToken.ThrowIfCancellationRequested();

				ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Calculating sensitivity vector...");
				LinearEquationSolver.Matrix = GeneratorMatrix;
				LinearEquationSolver.RightVector = rhs;
				// The solver's result vector must already be seeded: only the matrix and
				// right-hand side are set here.
				LinearEquationSolver.Execute();
				CancellationToken.ThrowIfCancellationRequested();

				ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Postprocessing sensitivity vector...");
				// Deal with any remaning err from the iteration process
				var steadygstateResultChecksum = LinearEquationSolver.ResultVector.ScalarProduct(Vectors.Constant(LinearEquationSolver.ResultVector.Length, EFloat.One));
				// Sensitivities of probabilities must sum to 0. If the sum s is above 1e-10, s
				// times p is removed; since p sums to 1, this brings the total back to about 0.
				// For example, a sum of 0.01 gives x - 0.01 p.
				if (steadygstateResultChecksum.Abs(PrecisionContext).CompareTo(EFloat.FromDouble(1e-10)) > 0)
				{
					LinearEquationSolver.ResultVector.Add(StateProbabilityVector, steadygstateResultChecksum.Negate(PrecisionContext).ToDouble());
				}
				// Should be 0 if tolerance was set to a small enough value
				var sensitivityCheckSum = LinearEquationSolver.ResultVector.ScalarProduct(Vectors.Constant(LinearEquationSolver.ResultVector.Length, EFloat.One));				
				ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Residual: {0}", sensitivityCheckSum);
				// The solver's own vector is exposed, not a copy, so running the solver again
				// changes this output.
				SensitivityVector = LinearEquationSolver.ResultVector;
			}
		}
		#pragma warning restore 1591
	}
}
