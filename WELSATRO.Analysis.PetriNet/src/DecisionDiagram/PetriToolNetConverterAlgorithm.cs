using System;
using System.Collections.Generic;
using System.Linq;

using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.PetriNet.StateSpace;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace WELSATRO.Analysis.PetriNet.DecisionDiagram
{
	/// <summary>
	/// Converts an editor Petri net into an IPetriNet. Each rate is evaluated with the given
	/// variable values, and its derivative is computed for every sensitivity parameter.
	/// </summary>
	public class PetriToolNetConverterAlgorithm : AbstractAlgorithm
	{
		#region Inputs

		/// <summary>
		/// The PetriToolNet model to convert.
		/// </summary>
		[Input] public PetriNetBase.PetriNet InputNet { get; set; }

		/// <summary>
		/// The values each variable should take on.
		/// </summary>
		[Input] public Dictionary<string, double> VariableValues { get; set; }

		/// <summary>
		/// An optional array of partitions of the place ids of the Petri net.
		/// If this array is set, it will be converted to an instance of <see cref="Partitions{T}"/>.
		/// </summary>
		[Input, Optional] public string[][] InputPartitions { get; set; }

		#endregion

		#region Outputs

		/// <summary>
		/// The converted Petri net.
		/// </summary>
		[Output] public IPetriNet OutputNet { get; private set; }

		/// <summary>
		/// The partitions as an instance of <see cref="Partitions{T}"/> if the <see cref="InputPartitions"/> property was set, otherwise null.
		/// </summary>
		[Output] public Partitions<IPlace> OutputPartitions { get; private set; }

		#endregion

		protected override void DoExecute()
		{
			var net = new PetriNetImpl();

			this.CancellationToken.ThrowIfCancellationRequested();

			// Map places
			this.ProgressReporter.ReportMessage(ReportMessageLevel.Primary, "Mapping places...");

			// Places must be created first, because the arc mapping below looks them up by id in
			// the new net.
			foreach (var place in this.InputNet.GetNonVisualPlaces())
			{
				net.CreatePlace(place.Id, place.HierarchicalName, place.InitialTokenCount);
			}

			this.CancellationToken.ThrowIfCancellationRequested();

			// Map transitions
			this.ProgressReporter.ReportMessage(ReportMessageLevel.Primary, "Mapping transitions...");

			// Declares the sensitivity parameter names as variables, so that the parser accepts
			// them in rate expressions.
			var builder = new SimpleVariableBuilder("Sensitivity", this.InputNet.SensitivityNetParameterCollection.Select(p => p.Name));
			var builders = new IVariableBuilder[] { builder };

			foreach (var transition in this.InputNet.GetTransitions())
			{
				// The distribution is copied before it is read, and the null check runs on that
				// copy.
				var distribution = transition.Distrib.Copy();
				if (distribution == null || distribution.Type != PetriNetBase.Distribution.DistributionType.Exponential)
					throw new NotSupportedException("Only exponentially distributed transition firing rates are supported.");

				// Every transition is created with infinite-server semantics. Its real rate is set
				// from the evaluated expression below.
				var netTransition = net.CreateTransition(transition.Id, transition.HierarchicalName, 1, FiringSemantic.InfiniteServer, 1);
				netTransition.RateFunction = distribution.RateLinearCombination;
				netTransition.MutableSensitivityParameterRates = new Dictionary<string, double>();

				this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Evaluating rate function and sensitivity for transition {0}...", netTransition.Name);

				// Parse the rate expression
				var rateExpression = ArithmeticParser.Parse(distribution.RateLinearCombination, ArithmeticParser.DefaultFunctionBuilders, builders);
				this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Parsed rate function: {0}", rateExpression);

				// Evaluate the expression to a double
				netTransition.RateOrWeight = EvaluateConstantExpressionsVisitor.ReduceExpressionToDouble(new Dictionary<string, int>(), this.VariableValues, rateExpression);
				this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Evaluated rate function: {0}", netTransition.RateOrWeight);

				// Compute the derivates of the rate function for the sensitivity parameters
				foreach (var parameter in this.InputNet.SensitivityNetParameterCollection)
				{
					// The derivative is taken symbolically with respect to the parameter and then
					// evaluated at the same variable values. For example, rate 2*k at k=3 gives a
					// rate of 6 and a derivative of 2.
					var derivateExpression = DerivateExpressionVisitor.Derivate(rateExpression, parameter.Name, DerivateExpressionVisitor.DefaultFunctionDerivators);
					this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Derivate for variable '{0}': {1}", parameter.Name, derivateExpression);

					// Evaluate the derivate expression to a double
					var result = EvaluateConstantExpressionsVisitor.ReduceExpressionToDouble(new Dictionary<string, int>(), this.VariableValues, derivateExpression);
					this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Evaluated derivate: {0}", result);

					// Use the evaluated derivate as the derivate for this parameter
					netTransition.MutableSensitivityParameterRates[parameter.Name] = result;
				}
			}

			this.CancellationToken.ThrowIfCancellationRequested();

			// Map Arcs
			this.ProgressReporter.ReportMessage(ReportMessageLevel.Primary, "Mapping arcs...");

			foreach (var edge in this.InputNet.GetNonVisualEdges())
			{
				// Edges that do not start at a place are treated as transition-to-place arcs. Only
				// place-to-transition arcs carry the inhibitor flag.
				if (edge.RealSource is PetriNetBase.Place)
				{
					// Single throws if an id matches no element or more than one, so every arc
					// endpoint must exist exactly once in the converted net.
					net.CreatePtArc(net.Places.Single(p => p.Id == edge.RealSource.Id) as WELSATRO.Analysis.Common.PetriNet.Place, net.Transitions.Single(t => t.Id == edge.RealTarget.Id) as WELSATRO.Analysis.Common.PetriNet.Transition, edge.Weight, edge.Inhibitor);
				}
				else
				{
					net.CreateTpArc(net.Transitions.Single(t => t.Id == edge.RealSource.Id) as WELSATRO.Analysis.Common.PetriNet.Transition, net.Places.Single(p => p.Id == edge.RealTarget.Id) as WELSATRO.Analysis.Common.PetriNet.Place, edge.Weight);
				}
			}

			this.CancellationToken.ThrowIfCancellationRequested();

			// Map partitions, if any
			this.ProgressReporter.ReportMessage(ReportMessageLevel.Primary, "Mapping partitions...");

			if (this.InputPartitions != null)
			{
				// Every place id in a partition must name a place that exists in the net, or
				// Single throws.
				var partitions = this.InputPartitions.Select(part => part.Select(id => net.Places.Single(p => p.Id == id)).ToArray()).ToArray();
				this.OutputPartitions = new StateSpace.Partitions<IPlace>(partitions);
			}

			this.OutputNet = net;
		}
	}
}
