/*
 * Computes every transition's rate at a perturbed parameter point, where one sensitivity parameter
 * is shifted by h; finite-difference derivative estimates can be built from such rates. All of the
 * work happens in the constructor. It takes parameter values from the current sensitivity
 * configuration, or from defaults when there is none, adds h to the chosen parameter, then parses
 * and evaluates each transition's rate expression. Results are stored both by transition id and by
 * the transition's position in the net's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using PetriNetBase;
using PetriNetBase.Sensitivity;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers;
using ZetaModelChecker.TemporalLogics.Common.ExpressionTree;

namespace WELSATRO.Analysis.PetriNet.GeneratorComposer
{
	public class FiniteDifferenceTransitionRateProvider : BaseTransitionRateProvider<double>
	{

		public FiniteDifferenceTransitionRateProvider(PetriNetBase.PetriNet petriNet, string sensitivity, double h)
		{
			var transitions = petriNet.GetTransitions();
			var numberOfTransitions = transitions.Count;
			NumberOfTransitions = numberOfTransitions;

			transitionRatesById = new Dictionary<string, double>(numberOfTransitions);
			transitionRatesByIndex = new double[numberOfTransitions];

			// Lets the parser accept the net's sensitivity parameter names as variables inside
			// rate expressions.
			IVariableBuilder[] variableBuilders =
			{
				new SimpleVariableBuilder("Sensitivity",
			                              petriNet.SensitivityNetParameterCollection
			                                      .Select(p => p.Name)),
			};

			Dictionary<string, double> sensitivityParameters;
			if (petriNet.CurrentSensitivityConfiguration == null)
			{
				sensitivityParameters = petriNet.SensitivityNetParameterCollection.GetDefaultValues();
			}
			else
			{
				sensitivityParameters = petriNet.CurrentSensitivityConfiguration.ParameterValues.ToDictionary(
				                                   k => k.ParameterName,
				                                   v => v.ParameterValue);
			}
			// Throws KeyNotFoundException if the named sensitivity parameter is absent; otherwise,
			// e.g., a value of 3.0 with h = 0.01 becomes 3.01.
			sensitivityParameters[sensitivity] += h;

			for (var columnIndex = 0; columnIndex < transitions.Count; columnIndex++)
			{
				var transition = transitions[columnIndex];

				// The rate linear combination is parsed into an expression tree whose free
				// variables are sensitivity parameters.
				var f = ArithmeticParser.Parse(transition.Distrib.Copy().RateLinearCombination, ArithmeticParser.DefaultFunctionBuilders, variableBuilders);
				Expression derivedExpr = f;

				// No integer variables are supplied; the shifted parameter values resolve the
				// expression to one double.
				var rateOfTransition = EvaluateConstantExpressionsVisitor.ReduceExpressionToDouble(new Dictionary<string, int>(), sensitivityParameters, derivedExpr);

				// Dictionary.Add throws on a duplicate transition id.
				transitionRatesById.Add(transition.Id, rateOfTransition);
				transitionRatesByIndex[columnIndex] = rateOfTransition;
			}
		}

		public override bool IsTransitionRelevant(string transitionId)
		{
			// Only rates whose magnitude does not exceed double.Epsilon (the smallest positive
			// double), in practice exact zeros, are treated as irrelevant.
			return Math.Abs(transitionRatesById[transitionId]) > double.Epsilon;
		}

		public override bool IsTransitionRelevant(int transitionIndex)
		{
			return Math.Abs(transitionRatesByIndex[transitionIndex]) > double.Epsilon;
		}
	}
}
