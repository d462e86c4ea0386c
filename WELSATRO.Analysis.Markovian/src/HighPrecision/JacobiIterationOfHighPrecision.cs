namespace WELSATRO.Analysis.Markovian.HighPrecision
{
	using Analysis.Common.Algorithm;
	using Analysis.Common.Algorithm.Metadata;
	using Analysis.Common.Factory;
	using Analysis.Common.Math;
	using Analysis.Common.Math.Matrix;
	using Analysis.Common.Math.Vector;
	using Steadystate;

	using EContext = PeterO.Numbers.EContext;
	using EFloat = PeterO.Numbers.EFloat;

	/// <summary>
	/// Implementation of the Jacobi iteration method used to solve linear equations systems with higher precision using the <code>EFloat</code> type.
	/// </summary>
	public class JacobiIterationOfHighPrecision : AbstractIterativeSolverOfHighPrecision, IRelaxedLinearEquationSolver<EFloat>
	{
		/// <summary>
		/// Allows to override object references used in solving the system with custom representations.
		/// </summary>
		[Dependency]
		public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

		/// <summary>
		/// The <code>EContext</code> object used for operation's precision.
		/// </summary>
		[Input]
		public EContext PrecisionContext { get; set; }

		/// <summary>
		/// LHS of the system to be solved.
		/// </summary>
		public IMatrix<EFloat> Matrix { get; set; }

		/// <summary>
		/// RHS of the system to be solved.
		/// </summary>
		public IVector<EFloat> RightVector { get; set; }

		/// <summary>
		/// Initial guess/estimate of the result vector. Algorithm implementations will gradually change its value leading to the result upon completion.
		/// </summary>
		public IVector<EFloat> InitialGuess { get; set; }

		/// <summary>
		/// Exposes the progressively updated result vector. Upon completion it stores the final solution vector.
		/// </summary>
		public IVector<EFloat> ResultVector { get { return InitialGuess; } }

		/// <summary>
		/// Set the 'relaxation' value to be applied in the current iteration step. Must not be zero.
		/// Depending on convergence speed the default value may be chosen: Smaller than 1 for slower converging problems ('under-relaxation') and bigger than 1 for faster convergents ('over-relaxation').
		/// </summary>
		public EFloat Relaxation { get; set; }

		/// <summary>
		/// Constructs the Jacobi solver with default settings.
		/// </summary>
		public JacobiIterationOfHighPrecision()
		{
			// A relaxation of 1 gives plain Jacobi, as the (1 - w) term then vanishes.
			Relaxation = EFloat.One;
		}

		#pragma warning disable 1591
		protected override void DoExecute()
		{
			base.DoExecute();

			var diagonal = Matrix.GetDiagonal();
			// The product with the off-diagonal part uses the whole old vector, so each sweep uses
			// only old values even though entries are overwritten in place.
			var nondiagonal = Matrix.GetPartial(PartialMask.OffDiagonal);
			using (var bufferProvider = BufferProviderFactory.Make())
			{
				var errBuffer = bufferProvider.GetCompatibleVector(InitialGuess);

				long it = 0;
				while (true)
				{
					nondiagonal.MultiplyFromLeft(ResultVector, errBuffer);
					// errBuffer = N x - b, so the new value is w (b - N x)_i / a_ii + (1 - w) x_i.
					// A zero diagonal entry makes the division fail.
					errBuffer.Add(RightVector, -1);

					EFloat errorAccumulator = EFloat.Zero;
					for (long i = 0; i < ResultVector.Length; i++)
					{
						var uOld = ResultVector[i];
						var uNew = Relaxation.Multiply(errBuffer[i].Negate(PrecisionContext), PrecisionContext).Divide(diagonal[i], PrecisionContext).Add(EFloat.One.Subtract(Relaxation, PrecisionContext).Multiply(uOld, PrecisionContext), PrecisionContext);
						// The error is the L1 norm of the change between sweeps, not the residual
						// of the system.
						errorAccumulator = errorAccumulator.Add(uNew.Subtract(uOld, PrecisionContext).Abs(PrecisionContext), PrecisionContext);
						ResultVector[i] = uNew;
					}

					var err = errorAccumulator;
					var itt = it + 1;
					it = itt;

					if (CheckCompletionAndReport(err, itt))
					{
						break;
					}
				}
			}
		}
		#pragma warning restore 1591
	}
}
