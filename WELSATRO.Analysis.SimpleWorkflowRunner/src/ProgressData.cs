namespace WELSATRO.Analysis.SimpleWorkflowRunner
{
  /// <summary>
  /// Time elapsed for computation of each stage.
  /// </summary>
  public class ProgressData
  {
    /// <summary>
    /// Gets or sets a time units spend to convert the input net.
    /// </summary>
    public long AfterNetConverting { get; set; }

    /// <summary>
    /// Gets or sets a time units spend to state space exploration if performed.
    /// </summary>
    public long AfterStateSpaceExploration { get; set; }

    /// <summary>
    /// Gets or sets a time units spend to composing of descriptors.
    /// </summary>
    public long AfterGeneratorComposing { get; set; }

    /// <summary>
    /// Gets or sets a time units spend to calculate the stationary probability.
    /// </summary>
    public long AfterProbabilityCalculation { get; set; }

    /// <summary>
    /// Gets or sets a time units spend to calculate defined rewards.
    /// </summary>
    public long AfterInstRewardCalculation { get; set; }

    /// <summary>
    /// Gets or sets a time units spend to calculate sensitivities of performance marks in a numeric manner.
    /// </summary>
    public long AfterSensitivityCalculation { get; set; }

    /// <summary>
    /// Gets or sets a time units spend to calculate the transient probability.
    /// </summary>
    public long AfterAccProbabilityCalculation { get; set; }

    /// <summary>
    /// Gets or sets a time units spend to calculate rewards evaluated on the transient regime.
    /// </summary>
    public long AfterAccRewardCalculation { get; set; }

    /// <summary>
    /// Gets or sets a time units spend during the whole calculation.
    /// </summary>
    public long Summary { get; set; }
  }
}
