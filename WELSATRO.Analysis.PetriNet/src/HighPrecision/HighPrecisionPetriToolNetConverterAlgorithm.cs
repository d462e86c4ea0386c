/*
 * Builds a new Petri net from a PetriNetBase net, evaluating each transition's rate and its
 * derivative with respect to every sensitivity parameter in high precision. Places are copied
 * first, then transitions, then arcs, because arcs are resolved by id to already created places
 * and transitions; optional place partitions are resolved the same way at the end. Rate
 * expressions are parsed with the sensitivity parameter names as variables and reduced with
 * VariableValues under PrecisionContext, and each EFloat result is also kept as a double. Only
 * exponential distributions are accepted, and cancellation is checked between phases.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.PetriNet.StateSpace;
using PeterO.Numbers;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;

namespace WELSATRO.Analysis.PetriNet.HighPrecision {
  public class HighPrecisionPetriToolNetConverterAlgorithm : AbstractAlgorithm {
    [Input]
    public PetriNetBase.PetriNet InputNet { get; set; }

    [Input]
    public Dictionary<string, EFloat> VariableValues { get; set; }

    [Input]
    public EContext PrecisionContext { get; set; }

    [Input]
    [Optional]
    public string[][] InputPartitions { get; set; }

    [Output]
    public IPetriNet OutputNet { get; private set; }

    [Output]
    public Partitions<IPlace> OutputPartitions { get; private set; }

    protected override void DoExecute() {
      PetriNetImpl net = new PetriNetImpl();

      CancellationToken.ThrowIfCancellationRequested();
      ProgressReporter.ReportMessage(ReportMessageLevel.Information, $"Mapping places...");

      // Visual-only places are skipped; id, hierarchical name and initial token count carry over
      // unchanged.
      foreach (PetriNetBase.Place place in InputNet.GetNonVisualPlaces()) {
        net.CreatePlace(place.Id, place.HierarchicalName, place.InitialTokenCount);
      }

      CancellationToken.ThrowIfCancellationRequested();
      ProgressReporter.ReportMessage(ReportMessageLevel.Information, $"Mapping transitions...");

      IVariableBuilder[] variableBuilders = {
        new SimpleVariableBuilder("Sensitivity", InputNet.SensitivityNetParameterCollection.Select((p) => p.Name))
      };

      foreach (PetriNetBase.Transition transition in InputNet.GetTransitions()) {
        PetriNetBase.Distribution distrib = transition.Distrib.Copy() as PetriNetBase.Distribution;
        // A distribution that is not a PetriNetBase.Distribution, or of any non-exponential type,
        // stops the whole conversion with an exception.
        if(distrib == null || distrib.Type != PetriNetBase.Distribution.DistributionType.EXPONENTIAL) {
          throw new NotSupportedException("Only exponentially distributed transition firing rates are supported.");
        }

        // Every transition is created with infinite-server firing; the 1.0 rate given here is
        // overwritten below from the evaluated expression.
        Transition outputTransition = net.CreateTransition(transition.Id, transition.HierarchicalName, 1.0, FiringSemantic.InfiniteServer, 1);
        // The unparsed rate text is kept on the transition alongside the evaluated values.
        outputTransition.RateFunction = distrib.RateLinearCombination;

        // evaluate into value for transition
        ProgressReporter.ReportMessage(ReportMessageLevel.FineInformation, "Evaluating rate function and sensitivity for transition {0}...", outputTransition.Name);

        var rateFunctionExpression = HighPrecisionArithmeticParser.HighPrecisionParse(distrib.RateLinearCombination, ArithmeticParser.DefaultFunctionBuilders, variableBuilders);
        ProgressReporter.ReportMessage(ReportMessageLevel.FineInformation, "Parsed rate function: {0}", rateFunctionExpression);

        // An empty integer-variable map is passed, so only the EFloat values in VariableValues are
        // supplied to the reduction.
        outputTransition.HighPrecisionRateOrWeight = EvaluateHighPrecisionConstantExpressionsVisitor.ReduceExpressionToHighPrecision(new Dictionary <string, EInteger>(), VariableValues, rateFunctionExpression, PrecisionContext);
        // The double is rounded from the EFloat result, so the two fields can differ in low-order
        // digits.
        outputTransition.RateOrWeight = outputTransition.HighPrecisionRateOrWeight.ToDouble();
        ProgressReporter.ReportMessage(ReportMessageLevel.FineInformation, "Evaluated rate function: {0}", outputTransition.HighPrecisionRateOrWeight);

        // Each parameter's derivative is taken symbolically on the parsed expression and then
        // evaluated at VariableValues; for a rate k*k with k = 3 the transition stores rate 9 and
        // sensitivity rate 6 for k.
        foreach (PetriNetBase.Sensitivity.SensitivityNetParameter sensitivityParameter in InputNet.SensitivityNetParameterCollection) {
          var derivative = DerivateHighPrecisionExpressionVisitor.HighPrecisionDerivate(
            rateFunctionExpression,
            sensitivityParameter.Name,
            DerivateExpressionVisitor.DefaultFunctionDerivators
          );
          ProgressReporter.ReportMessage(ReportMessageLevel.FineInformation, "Derivate for variable '{0}': {1}", sensitivityParameter.Name, derivative);

          var derivativeValue = EvaluateHighPrecisionConstantExpressionsVisitor.ReduceExpressionToHighPrecision(new Dictionary <string, EInteger>(), VariableValues, derivative, PrecisionContext);
          ProgressReporter.ReportMessage(ReportMessageLevel.FineInformation, "Evaluated derivate: {0}", derivativeValue);
          outputTransition.HighPrecisionMutableSensitivityParameterRates[sensitivityParameter.Name] = derivativeValue;
          outputTransition.MutableSensitivityParameterRates[sensitivityParameter.Name] = derivativeValue.ToDouble();
        }
      }

      CancellationToken.ThrowIfCancellationRequested();
      ProgressReporter.ReportMessage(ReportMessageLevel.Information, $"Mapping arcs...");

      // Visual-only edges are skipped; an edge whose real source is a place becomes a
      // place-to-transition arc carrying the inhibitor flag, and any other edge a
      // transition-to-place arc without one.
      foreach(PetriNetBase.Edge edge in InputNet.GetNonVisualEdges()) {
        if(edge.RealSource is PetriNetBase.Place) {
          // Single throws if the id is missing or matches more than one element, and each lookup
          // scans the whole list.
          net.CreatePtArc(
            net.Places.Single((p) => p.Id == edge.RealSource.Id) as Place, 
            net.Transitions.Single((t) => t.Id == edge.RealTarget.Id) as Transition,
            edge.Weight, edge.Inhibitor);
        } else {
          net.CreateTpArc(
            net.Transitions.Single((t) => t.Id == edge.RealSource.Id) as Transition,
            net.Places.Single((p) => p.Id == edge.RealTarget.Id) as Place,
            edge.Weight);
        }
      }

      CancellationToken.ThrowIfCancellationRequested();
      ProgressReporter.ReportMessage(ReportMessageLevel.Information, $"Mapping partitions...");
      // Without input partitions OutputPartitions stays null; each listed id must name exactly one
      // mapped place.
      if(InputPartitions != null) {
        IPlace[][] partitions = InputPartitions.Select(
          (part) => part.Select(
            (id) => net.Places.Single((p) => p.Id == id)
          ).ToArray()
        ).ToArray();
        OutputPartitions = new Partitions<IPlace>(partitions);
      }

      OutputNet = net;
    }
  }
}
