/*
 * Holds a Petri net, state-space type, reward names, symbolic evaluation policy, free parameters,
 * precision and rounding mode given at construction, and passes them to a new
 * HighPrecisionSymbolicSteadyStateWorkflow each time MakeWorkflow is called. The reward and
 * parameter enumerables are stored as given, not copied, so later changes to them reach workflows
 * made afterwards.
 */
namespace WELSATRO.Analysis.SimpleWorkflowRunner
{
  using System.Collections.Generic;
  using PeterO.Numbers;
  using PetriNetBase;
  using WELSATRO.Analysis.Common.Algorithm;
  using WELSATRO.Analysis.SimpleWorkflowRunner;
  using WELSATRO.Analysis.PetriNet.SymbolicComputation;

  public class HighPrecisionSymbolicSteadyStateWorkflowFactory : IWorkflowFactory
  {
    private readonly PetriNetBase.PetriNet welsatroPetriNet;
    private readonly StateSpaceType stateSpaceType;
    private readonly IEnumerable<string> rewardsToCalculate;
    private readonly SymbolicEvaluationPolicy policy;
    private readonly IEnumerable<string> freeParameters;
    /// <summary>
    /// Precision and rounding are not checked here and go to the workflow exactly as given.
    /// </summary>
    private readonly int precision;
    private readonly ERounding rounding;

    public HighPrecisionSymbolicSteadyStateWorkflowFactory(
      PetriNetBase.PetriNet welsatroPetriNet,
      StateSpaceType stateSpaceType,
      IEnumerable<string> rewardsToCalculate,
      SymbolicEvaluationPolicy policy,
      IEnumerable<string> freeParameters,
      int precision,
      ERounding rounding)
    {
      this.welsatroPetriNet = welsatroPetriNet;
      this.stateSpaceType = stateSpaceType;
      this.rewardsToCalculate = rewardsToCalculate;
      this.policy = policy;
      this.freeParameters = freeParameters;
      this.precision = precision;
      this.rounding = rounding;
    }

    public string Name
    {
      get
      {
        // The name is fixed and does not reflect the policy or precision.
        return "Symbolic reward evaluation workflow";
      }
    }

    /// <summary>
    /// Each call builds a separate workflow object that reports to the progress reporter passed in.
    /// </summary>
    public IWorkflow MakeWorkflow(IProgressReporter progressReporter)
    {
      return new HighPrecisionSymbolicSteadyStateWorkflow(
        this.welsatroPetriNet,
        this.stateSpaceType,
        this.rewardsToCalculate,
        progressReporter,
        this.policy,
        this.freeParameters,
        this.precision,
        this.rounding);
    }
  }
}
