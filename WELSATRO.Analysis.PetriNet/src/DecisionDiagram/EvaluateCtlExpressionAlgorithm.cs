using System.Linq;

using MDDAnalysisComponent.DecDiagPackage.MDDPackage;
using MDDAnalysisComponent.Truc.OperationData.ModelChecking;
using MDDAnalysisComponent.Truc.Groups;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using ZetaModelChecker.DecisionDiagrams.DD;
using ZetaModelChecker.DecisionDiagrams.MDD;

namespace WELSATRO.Analysis.PetriNet.DecisionDiagram
{
	/// <summary>
	/// Evaluates a CTL formula on the PetriTool state space MDD, then converts the set of
	/// satisfying states with MddConverterAlgorithm.
	/// </summary>
	public class EvaluateCtlExpressionAlgorithm : AbstractAlgorithm
	{
		#region Inputs

		/// <summary>
		/// The CTL expression to evaluate.
		/// </summary>
		[Input] public string CtlExpression { get; set; }

		/// <summary>
		/// The model for which to evaluate the CTL expression.
		/// </summary>
		[Input] public PetriNetBase.PetriNet PetriNet { get; set; }

		/// <summary>
		/// The state space model.
		/// </summary>
		[Input] public MDD PetriToolStateSpaceMdd { get; set; }

		/// <summary>
		/// The meta information about the interpretation of the state space model.
		/// </summary>
		[Input] public KMGroups PetriToolKmGroups { get; set; }
		
		/// <summary>
		/// The MDD graph to put the resulting MDD on, or null if PetriToolMDDs should be returned.
		/// </summary>
		[Input(MutableDataRequested = true), Optional]
		public MDDGraph TargetMddGraph { get; set; }

		#endregion

		#region Dependencies

		/// <summary>
		/// The MDD converter algorithm to use to convert the PetriToolNet MDD to a SmartMDD MDD.
		/// </summary>
		[Dependency, ProvidedInputs("PetriToolMdd", "TargetMddGraph")]
		public MddConverterAlgorithm MddConverterAlgorithm { get; set; }

		#endregion

		#region Outputs

		/// <summary>
		/// The MDD representing the states that satisfy the property. Will be placed in the given <see cref="TargetMddGraph"/>.
		/// </summary>
		[Output, InPlace(nameof(TargetMddGraph))]
		public MDDGraph CtlResultMdd => this.MddConverterAlgorithm.ConvertedMdd;

		/// <summary>
		/// The MDD node representing the states that satisfy the property. Will be placed in the given <see cref="TargetMddGraph"/>.
		/// </summary>
		[Output]
		public DDNode<MDDEdge> CtlResultMddRoot => this.MddConverterAlgorithm.ConvertedRoot;

		#endregion

		protected override void DoExecute()
		{
			this.ProgressReporter.ReportMessage(ReportMessageLevel.Primary, "Calculating MDD from CTL expression...");
			this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Expression: {0}", CtlExpression);

			// The result MDD holds exactly the states of the state space that satisfy the formula.
			var mcResult = new MDDModelChecking(this.PetriToolKmGroups, this.PetriToolStateSpaceMdd, this.PetriNet).BuildCtlExpressionTree(CtlExpression).CalculateMDD();
			// mcResult holds the states that satisfy this CTL expression

			this.MddConverterAlgorithm.PetriToolMdd = mcResult;
			this.MddConverterAlgorithm.TargetMddGraph = TargetMddGraph;
			// The converter must run before the outputs are read, because they return its results.
			this.MddConverterAlgorithm.Execute();
			
			// The state count comes from the unconverted result MDD.
			this.ProgressReporter.ReportMessage(ReportMessageLevel.Primary, "MDD calculated with {0} states.", mcResult.Root.SolutionCount);
		}
	}
}
