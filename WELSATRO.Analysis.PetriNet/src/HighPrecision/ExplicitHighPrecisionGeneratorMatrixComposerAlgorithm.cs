/*
 * Builds a continuous-time Markov generator matrix in EFloat from an explicit state space graph.
 * In the first pass, the rate of every arc from a marking to a reachable marking is added into the
 * row and column given by their indices. The dense or sparse P is then combined lazily with a
 * diagonal of negated row sums, so each generator row sums to zero. Progress runs from 0 to 90%
 * while P is filled, and the remaining step reports 90%.
 */
using System.Linq;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.StateSpace;
using PeterO.Numbers;

namespace WELSATRO.Analysis.PetriNet.HighPrecision
{
    public class ExplicitHighPrecisionGeneratorMatrixComposerAlgorithm : AbstractAlgorithm
    {
        [Dependency]
        public IBufferProvider OutputBufferProvider { get; set; }

        [Input]
        public ITransitionRateProvider<EFloat> TransitionRateProvider { get; set; }

        [Input]
        public StateSpaceGraph ModelStateSpace { get; set; }

        [Input]
        public bool CreateDenseMatrix { get; set; }

        [Input]
        public EContext PrecisionContext { get; set; }

        [Output]
        public IMatrix<EFloat> GeneratorMatrix { get; set; }

        protected override void DoExecute()
        {
            ProgressReporter.ReportMessage(ReportMessageLevel.Details, "Filling in the {0} generator matrix...", CreateDenseMatrix ? "dense" : "sparse");

            long numberOfProcessedAlpha = 0;
            // This gives about one report per 1% of arcs. With fewer than 100 transitions the
            // threshold is 0, so a report follows every marking.
            long alphaReportingThreshold = ModelStateSpace.NumberOfTransitions / 100;
            long alphaReportCounter = 0;

            // Filling in the matrix with the transition rates
            IMatrix<EFloat> P = !CreateDenseMatrix ? (IMatrix<EFloat>)OutputBufferProvider.GetSparseMatrix<EFloat>(
                ModelStateSpace.NumberOfStates, ModelStateSpace.NumberOfStates) : Matrices.NewGeneralMatrix(
                    ModelStateSpace.NumberOfStates, ModelStateSpace.NumberOfStates, EFloat.Zero);

            ProgressReporter.ReportPercentage(0);
            foreach (Marking mark in ModelStateSpace.StatesByHash.Values)
            {
                CancellationToken.ThrowIfCancellationRequested();

                foreach (var to in mark.ReachableMarkings)
                {
                    // Several transitions can lead from one marking to the same target, so their
                    // rates are summed rather than overwritten.
                    P[mark.Index, to.Value.Index] =
                        P[mark.Index, to.Value.Index].Add(TransitionRateProvider[to.Key], PrecisionContext);
                    numberOfProcessedAlpha++;
                    alphaReportCounter++;
                }

                // The counter is checked only once per marking, so a marking with many arcs can
                // overshoot the threshold before a report is made.
                if (alphaReportCounter >= alphaReportingThreshold)
                {
                    // Filling is scaled into the first 90% of progress, and the rest is reserved
                    // for the diagonal step.
                    ProgressReporter.ReportPercentage((double)numberOfProcessedAlpha /
                                                      ModelStateSpace.NumberOfTransitions * 0.9);
                    alphaReportCounter = 0;
                }
            }

            CancellationToken.ThrowIfCancellationRequested();
            
            ProgressReporter.ReportPercentage(0.9);
            ProgressReporter.ReportMessage(ReportMessageLevel.Details, "Computing the diagonal...");

            // Multiplying P by an all -1 vector yields each row's negated sum. For example, a row
            // with rates 2 and 3 gives -5, which becomes that row's diagonal entry.
            IVector<EFloat> rowsum = Vectors.Constant(P.Columns, EFloat.FromDouble(-1));
            IVector<EFloat> result = OutputBufferProvider.GetVector<EFloat>(P.Rows);
            P.MultiplyFromRight(rowsum, result);
            
            // The generator is kept as the weighted sum P + diag(result) rather than merged into
            // P. IndexOfDiagonal points at term 1, the diagonal term.
            var TT = Matrices.LinearCombination<EFloat>(P.Rows, P.Columns);
            TT.Terms.Add(Matrices.WithWeight(P, 1));
            TT.Terms.Add(Matrices.WithWeight(Matrices.Diagonal(result), 1));
            TT.IndexOfDiagonal = 1;

            GeneratorMatrix = TT;

            if (CreateDenseMatrix)
            {
#pragma warning disable 618
                ProgressReporter.ReportMessage(ReportMessageLevel.Details,
                    "Dense generator matrix of size ({0:N0} X {0:N0}) created.",
                    GeneratorMatrix.Rows);
#pragma warning restore 618
            }
            else
            {
#pragma warning disable 618
                // The cast is valid only because P was sparse in this branch. The count covers P's
                // columns only, so the diagonal term's entries are not included.
                ProgressReporter.ReportMessage(ReportMessageLevel.Details,
                    "Sparse generator matrix of size ({0:N0} X {0:N0}) created with {1:N0} nonzero elements.",
                    GeneratorMatrix.Rows, Enumerable.Range(0, (int)GeneratorMatrix.Columns).Sum(ind => ((ISparseMatrix<EFloat>)P).GetNonzeroCount(ind)));
#pragma warning restore 618
            }
        }
    }
}
