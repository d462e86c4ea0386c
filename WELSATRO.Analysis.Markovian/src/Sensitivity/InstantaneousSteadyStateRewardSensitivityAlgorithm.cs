/*
 * Computes the parameter sensitivity of a steady-state distribution π: it builds −π·Q′ from the
 * derived generator, solves against the generator Q, and then shifts the solution so its entries
 * sum to zero. The right side lives in a buffer from a provider that is made and disposed within
 * each execution.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Factory;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.Markovian.Exceptions;
using System;

namespace WELSATRO.Analysis.Markovian.Sensitivity
{
  public class InstantaneousSteadyStateRewardSensitivityAlgorithm : AbstractAlgorithm
  {
    /// <summary>
    /// Current probability distribution.
    /// </summary>
    [Input]
    public IVector<double> StateProbabilityVector { get; set; }

    /// <summary>
    /// Infinitesimal generator.
    /// </summary>
    [Input]
    public IMatrix<double> GeneratorMatrix { get; set; }

    /// <summary>
    /// Derivative of the generator with respect to the parameter, multiplied from the left by
    /// StateProbabilityVector to build the right side.
    /// </summary>
    [Input]
    public IMatrix<double> DerivedGeneratorMatrix { get; set; }

    /// <summary>
    /// Buffer provider factory.
    /// </summary>
    [Dependency]
    public IFactory<IBufferProvider> BufferProviderFactory { get; set; }

    /// <summary>
    /// Buffer provider.
    /// </summary>
    [Dependency]
    public IBufferProvider BufferProvider { get; set; }

    /// <summary>
    /// Sensitivity vector.
    /// </summary>
    [Output]
    public IVector<double> SensitivityVector { get; private set; }

    /// <summary>
    /// Linear equation solver.
    /// </summary>
    [Dependency]
    [ProvidedInputs(new string[] { "Matrix", "RightVector" })]
    public ILinearEquationSolver<double> LinearEquationSolver { get; set; }

    protected override void DoExecute()
    {
      using (var bufferProvider = this.BufferProviderFactory.Make())
      {
        this.ProgressReporter.ReportMessage(ReportMessageLevel.Detailed, "Calculating right side...");
        var rightSide = bufferProvider.GetCompatibleVector(this.StateProbabilityVector);

        // Differentiating π·Q = 0 gives π′·Q = −π·Q′, so π·Q′ is formed here and negated on the
        // next line.
        this.DerivedGeneratorMatrix.MultiplyFromLeft(this.StateProbabilityVector, rightSide);
        rightSide.Scale(-1.0);

        this.CancellationToken.ThrowIfCancellationRequested();

        this.ProgressReporter.ReportMessage(ReportMessageLevel.Detailed, "Calculating sensitivity vector...");

        this.LinearEquationSolver.Matrix = this.GeneratorMatrix;
        this.LinearEquationSolver.RightVector = rightSide;
        ((IAlgorithm)this.LinearEquationSolver).Execute();

        this.CancellationToken.ThrowIfCancellationRequested();

        this.ProgressReporter.ReportMessage(ReportMessageLevel.Detailed, "Postprocessing sensitivity vector...");

        // Sums all components through a scalar product with an all-ones vector; the sensitivity of
        // a distribution whose entries sum to one must itself sum to zero.
        var residual = this.LinearEquationSolver.ResultVector.ScalarProduct(Vectors.Constant<double>(this.LinearEquationSolver.ResultVector.Length, 1.0));

        if (Math.Abs(residual) > 1e-10)
        {
          // Since π·Q = 0, adding a multiple of π keeps the solution valid, and because π sums to
          // one, subtracting residual·π lowers the sum by the residual, e.g. from 0.3 to 0.
          this.LinearEquationSolver.ResultVector.Add(this.StateProbabilityVector, -residual);
        }

        // Recomputed only for the progress report, so any rounding left after the correction shows
        // up.
        residual = this.LinearEquationSolver.ResultVector.ScalarProduct(Vectors.Constant<double>(this.LinearEquationSolver.ResultVector.Length, 1.0));
        this.ProgressReporter.ReportMessage(ReportMessageLevel.Detailed, "Residual: {0}", residual);
        this.SensitivityVector = this.LinearEquationSolver.ResultVector;
      }
    }
  }
}
