/*
 * Integrates x' = x·GeneratorMatrix from InitialDistribution over Time using TR-BDF2 with an
 * adaptive step size tau. Each step has a trapezoidal stage to gamma·tau and a BDF2 stage to tau.
 * Both implicit stages are solved by the inner solver on one matrix, c0·I + c1·Q, whose two
 * weights and shared right-hand vector are rewritten before each Execute. A local error estimate
 * is checked against the unspent tolerance: an accepted step may grow tau, and a rejected one is
 * retried with a smaller tau. Four buffers rotate, and the answer is copied back into
 * InitialDistribution.
 */
namespace WELSATRO.Analysis.Markovian.HighPrecision
{
    using PeterO.Numbers;
    using Common.Algorithm;
    using Common.Algorithm.Metadata;
    using Common.Factory;
    using Common.Math;
    using Common.Math.Matrix;
    using Common.Math.Vector;
    using Transient;
    using ZetaModelChecker.TemporalLogics.Arithmetic;
    using System;

    public class TrBdf2OfHighPrecision
        : AbstractAlgorithm, ITransientSolver<EFloat>
    {
        [Dependency]
        public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

        [Input]
        public EContext PrecisionContext { get; set; }

        [Dependency]
        [ProvidedInputs("Matrix", "RightVector", "InitialGuess")]
        public ILinearEquationSolver<EFloat> InnerLinearEquationSolver { get; set; }

        public IMatrix<EFloat> GeneratorMatrix { get; set; }

        public IVector<EFloat> InitialDistribution { get; set; }

        public double Time { get; set; }

        /// <summary>
        /// Only non-accumulated results are produced; assigning true throws.
        /// </summary>
        public bool IsAccumulated
        {
            get { return false; }
            set
            {
                if (value)
                {
                    throw new NotSupportedException("Accumulated calculation is not supported.");
                }
            }
        }

        public double Tolerance { get; set; }

        public IVector<EFloat> ResultDistribution { get { return InitialDistribution; } }

		/// <summary>
		/// The split point inside each step. Every stage coefficient and errorScalar are derived
		/// from it; the default is 2 minus Constants.Sqrt2.
		/// </summary>
		[Input]
        public EFloat Gamma { get { return gamma; } set { gamma = value; } }
		
        private EFloat gamma = EFloat.FromDouble(2).Subtract(Constants.Sqrt2);
        /// <summary>
        /// Caps how much tau may grow after an accepted step.
        /// </summary>
        private readonly EFloat MaxIncreaseFactor = EFloat.FromDouble(10);
        /// <summary>
        /// Upper bound on the factor after a rejected step, so a retry is at least 10 percent
        /// shorter.
        /// </summary>
        private readonly EFloat MinDecreaseFactor = EFloat.FromDouble(0.9);

        protected override void DoExecute()
        {
            using (var bufferProvider = BufferProviderFactory.Make())
            {
				EFloat tolerance = EFloat.FromDouble(Tolerance);

                IVector<EFloat> result = InitialDistribution;
                IVector<EFloat> prevResult = bufferProvider.GetCompatibleVector(result);

                // Each step needs prevResult to hold result·Q; this sets that up for the first
                // step, and the swaps at the end of each step keep it true.
                GeneratorMatrix.MultiplyFromLeft(result, prevResult);
                IVector<EFloat> intermediateVector = bufferProvider.GetCompatibleVector(result);
                IVector<EFloat> temp = bufferProvider.GetCompatibleVector(result);
                IVector<EFloat> errors = bufferProvider.GetCompatibleVector(result);

                // The inner solver keeps references to this vector and to intermediateMatrix, so
                // refilling the vector and changing the term weights is how each stage supplies
                // its system.
                InnerLinearEquationSolver.RightVector = intermediateVector;

                ILinearCombinationMatrix<EFloat> intermediateMatrix =
                    Matrices.LinearCombination(GeneratorMatrix.Rows, GeneratorMatrix.Columns,
                        Matrices.WithWeight(Matrices.Identity<EFloat>(GeneratorMatrix.Rows), 1),
                        Matrices.WithWeight(GeneratorMatrix, 1));

                InnerLinearEquationSolver.Matrix = (IMatrix<EFloat>)intermediateMatrix;

                // h is the time still to cover, and invAlpha is tau, which starts at the
                // reciprocal of CalculateAlpha.
                var h = EFloat.FromDouble(Time);
                EFloat invAlpha = EFloat.One.Divide(MarkovianUtil.CalculateAlpha(GeneratorMatrix, PrecisionContext),
					PrecisionContext);
                EFloat errorScalar = EFloat.FromDouble(-3)
					.Multiply(gamma, PrecisionContext)
					.Multiply(gamma, PrecisionContext)
					.Add(EFloat.FromDouble(4).Multiply(gamma, PrecisionContext), PrecisionContext)
					.Subtract(EFloat.FromDouble(-2))
					.Divide(EFloat.FromDouble(12).Multiply(EFloat.FromDouble(2).Subtract(gamma, PrecisionContext),
							PrecisionContext),
						PrecisionContext);
				
                EFloat error = EFloat.Zero;
                EFloat stepReachedTolerance = EFloat.FromDouble(Double.Epsilon);

                while (h.CompareTo(stepReachedTolerance) > 0)
                {
                    bool previousIsWrong = false;
                    // Clamping tau to h makes the last step end exactly at Time.
                    invAlpha = invAlpha.CompareTo(h) <= 0 ? invAlpha : h;
					
                    while (true)
                    {
                        // Trapezoidal stage, scaled by 2: solves y·(2I − gamma·tau·Q) = 2x +
                        // gamma·tau·x·Q. The solver writes into its InitialGuess, so y lands in
                        // errors.
                        result.Scale(2, intermediateVector);
                        intermediateVector.Add(prevResult, gamma.Multiply(invAlpha, PrecisionContext).ToDouble());
                        Vectors.Set(errors, result);
                        InnerLinearEquationSolver.InitialGuess = errors;
                        intermediateMatrix.Terms[0].Weight = 2;
                        intermediateMatrix.Terms[1].Weight = gamma.Negate(PrecisionContext)
							.Multiply(invAlpha, PrecisionContext)
							.ToDouble();

                        InnerLinearEquationSolver.Execute();
                        CancellationToken.ThrowIfCancellationRequested();

                        // BDF2 stage: solves z·((2−gamma)I + (gamma−1)·tau·Q) = y/gamma −
                        // ((1−gamma)^2/gamma)·x, leaving z in temp.
                        EFloat prevResultScalar = EFloat.One.Subtract(gamma, PrecisionContext)
							.Negate(PrecisionContext)
							.Multiply(EFloat.One.Subtract(gamma, PrecisionContext), PrecisionContext)
							.Divide(gamma, PrecisionContext);
                        result.Scale(prevResultScalar.ToDouble(), intermediateVector);
                        intermediateVector.Add(errors, EFloat.One.Divide(gamma, PrecisionContext).ToDouble());
                        Vectors.Set(temp, errors);
                        InnerLinearEquationSolver.InitialGuess = temp;
                        intermediateMatrix.Terms[0].Weight = EFloat.FromDouble(2).Subtract(gamma, PrecisionContext)
							.ToDouble();
                        intermediateMatrix.Terms[1].Weight = gamma.Subtract(EFloat.One, PrecisionContext)
							.Multiply(invAlpha, PrecisionContext)
							.ToDouble();

                        InnerLinearEquationSolver.Execute();
                        CancellationToken.ThrowIfCancellationRequested();
						
                        // Forms −f(x)/gamma + f(y)/(gamma(1−gamma)) − f(z)/(1−gamma) from the
                        // three derivatives. Along the way, errors is overwritten with z·Q.
                        prevResult.Scale(EFloat.FromDouble(-1).Divide(gamma, PrecisionContext).ToDouble(),
                            intermediateVector);
                        GeneratorMatrix.AccumulateMultiplyFromLeft(errors, intermediateVector,
                            EFloat.One.Divide(
                                    gamma.Multiply(EFloat.One.Subtract(gamma, PrecisionContext), PrecisionContext),
                                    PrecisionContext)
                                .ToDouble());
                        GeneratorMatrix.MultiplyFromLeft(temp, errors);
                        intermediateVector.Add(errors,
                            EFloat.FromDouble(-1).Divide(EFloat.One.Subtract(gamma, PrecisionContext), PrecisionContext).ToDouble());

                        EFloat newError = intermediateVector.L1Norm()
							.Multiply(EFloat.FromDouble(2), PrecisionContext)
							.Multiply(errorScalar, PrecisionContext)
							.Multiply(invAlpha, PrecisionContext);
                        // The allowance is the unspent tolerance shared out in proportion to tau
                        // over the remaining time. Example: tolerance 1e-6, nothing spent yet,
                        // h=10 and tau=1 give 1e-7.
                        EFloat maxErrorAtThisStep = tolerance.Subtract(error, PrecisionContext)
                            .Divide(h, PrecisionContext)
                            .Multiply(invAlpha, PrecisionContext);
						
                        if (newError.CompareTo(maxErrorAtThisStep) < 0)
                        {
                            h = h.Subtract(invAlpha, PrecisionContext);
                            base.ProgressReporter.ReportMessage(ReportMessageLevel.Diagnostics,
                                "Successful step {0} with error {1}", invAlpha, newError);
                            if (!previousIsWrong)
                            {
                                // Growth factor is the cube root of allowance over estimate,
                                // capped at 10, and is skipped if this step already failed once. A
                                // ratio of 8 doubles tau; a ratio of 2000 gives about 12.6, which
                                // is cut to 10.
                                EFloat factor = EFloat.FromDouble(Math.Pow(
                                    maxErrorAtThisStep.Divide(newError, PrecisionContext).ToDouble(),
                                    EFloat.One.Divide(EFloat.FromDouble(3), PrecisionContext).ToDouble()));
                                EFloat actualFactor = MaxIncreaseFactor.CompareTo(factor) <= 0
                                    ? MaxIncreaseFactor
                                    : factor;

                                invAlpha = invAlpha.Multiply(actualFactor, PrecisionContext);
                            }
                            // Only accepted steps add to the spent error.
                            error = error.Add(newError, PrecisionContext);
                            break;
                        }
                        else
                        {
							base.ProgressReporter.ReportMessage(ReportMessageLevel.Diagnostics,
								"Failed step {0} with error {1}", invAlpha, newError);
							previousIsWrong = true;
                            // Since the estimate is at least the allowance, the cube root is at
                            // most 1, and the min with 0.9 applies. A ratio of 0.125 halves tau.
                            EFloat factor = (EFloat) Math.Pow(
                                maxErrorAtThisStep.Divide(newError, PrecisionContext).ToDouble(),
                                EFloat.One.Divide(EFloat.FromDouble(3), PrecisionContext).ToDouble());
                            EFloat actualFactor = MinDecreaseFactor.CompareTo(factor) <= 0
                                ? MinDecreaseFactor
                                : factor;
							
                            invAlpha = invAlpha.Multiply(actualFactor, PrecisionContext);

                            CancellationToken.ThrowIfCancellationRequested();
                        }
                    }

					// result takes z, and temp gets the old buffer back. prevResult takes z·Q from
					// errors, which keeps prevResult equal to result·Q.
					IVector<EFloat> intermediate = temp;
                    temp = result;
                    result = intermediate;

					intermediate = errors;
                    errors = prevResult;
                    prevResult = intermediate;
                }

                // After an odd number of steps the answer sits in a pool buffer, so it is copied
                // into InitialDistribution.
                if (result != ResultDistribution)
                {
                    Vectors.Set(ResultDistribution, result);
                }
            }
        }
    }
}
