/*
 * Builds a generator matrix as a grid of blocks, one for each ordered pair of macro states in the
 * symbolic macro state space. First, each component gets two kinds of matrices, both partitioned
 * by that component's macro states. One is a local matrix holding the summed rates of its own
 * transitions. The other is a 0/1 factor matrix for each synchronizing transition it takes part
 * in. Each generator block is then a weighted sum of Kronecker products: identity ⊗ local ⊗
 * identity terms for local moves, and products of factor blocks weighted by the transition rate
 * for synchronized moves. The per-component matrices must exist before any block is composed, and
 * the diagonal is computed last from the assembled matrix.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.MacroStates;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using System.Collections.Generic;
using System.Linq;

namespace WELSATRO.Analysis.PetriNet.GeneratorComposer
{
    public class EddBlockKroneckerGeneratorMatrixComposerAlgorithm : AbstractAlgorithm
    {
        [Dependency]
        public IBufferProvider OutputBufferProvider { get; set; }

        [Input]
        public ITransitionRateProvider<double> TransitionRateProvider { get; set; }

        /// <summary>
        /// Each iterated element gives one macro state index per component (Indices) and its
        /// position in the space (CurrentValue), which serves as block row or column.
        /// </summary>
        [Input]
        public ISymbolicStateSpace MacroStateSpace { get; set; }

        [Input]
        public IIndependentLocalStateTransitions LocalStateTransitions { get; set; }

        /// <summary>
        /// Indexed by component; ToPartitionedIndex splits a local micro state into (macro state,
        /// index inside it) and returns false for micro states it leaves out, which are then
        /// skipped.
        /// </summary>
        [Input]
        public ILocalStateMapping[] LocalMacroStates { get; set; }

        [Output]
        public IBlockMatrix<double> GeneratorMatrix { get; private set; }

        protected override void DoExecute()
        {
            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Constructing local transition matrices...");
            var localTransitionMatrices = CreateLocalTransitionMatrices();

            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Constructing synchronizing transition matrices...");
            var factorMatrices = CreateFactorMatrices();

            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Assembling the generator matrix...");
            // Every ordered pair of macro states gets a composed block, including pairs that have
            // no transitions between them.
            var blocks = new IMatrix<double>[MacroStateSpace.Size, MacroStateSpace.Size];
            var sourceIterator = MacroStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.Unrestricted());
            var targetIterator = MacroStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.Unrestricted());
            while (sourceIterator.MoveNext())
            {
                // Reset is needed so the inner loop walks all target macro states again for each
                // source macro state.
                targetIterator.Reset();
                while (targetIterator.MoveNext())
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    var block = ComposeBlock(sourceIterator.Indices, targetIterator.Indices, localTransitionMatrices, factorMatrices);
                    blocks[sourceIterator.CurrentValue, targetIterator.CurrentValue] = block;
                }
            }

            // The diagonal is filled only after assembly because it is derived from the rows of
            // the whole assembled matrix.
            GeneratorMatrix = Matrices.FromBlocks(blocks);
            ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Computing the diagonal blocks...");
            CalculateDiagonal();
            ProgressReporter.ReportMessage(ReportMessageLevel.Debug,
                "The (" + GeneratorMatrix.Rows.ToString("N0") + " X " + GeneratorMatrix.Columns.ToString("N0") + ") generator matrix assembled with block lengths: [" +
                string.Join("|", GeneratorMatrix.ColumnBlockLengths.Select(bl => bl.ToString())) + "]");
        }

        /// <summary>
        /// Block (r, c) is sized macro state r × macro state c; e.g. macro sizes 2 and 3 give
        /// blocks 2×2, 2×3, 3×2 and 3×3, all empty sparse matrices.
        /// </summary>
        private IBlockMatrix<double> CreateBlockMatrix(int component)
        {
            var mapping = LocalMacroStates[component];
            var macroStateCount = mapping.MacroStateCount;
            var localTransitionMatrix = new IMatrix<double>[macroStateCount, macroStateCount];
            for (int macroRowIndex = 0; macroRowIndex < macroStateCount; macroRowIndex++)
                for (int macroColumnIndex = 0; macroColumnIndex < macroStateCount; macroColumnIndex++)
                {
                    long rows = mapping.GetMacroStateSize(macroRowIndex);
                    long columns = mapping.GetMacroStateSize(macroColumnIndex);
                    localTransitionMatrix[macroRowIndex, macroColumnIndex] = OutputBufferProvider.GetSparseMatrix<double>(rows, columns);
                }

            return Matrices.FromBlocks(localTransitionMatrix);
        }

        /// <summary>
        /// For each target micro state, the single source state the transition comes from is looked
        /// up. The rate is written into block (source macro, target macro) at (source micro, target
        /// micro).
        /// </summary>
        private void ProcessLocalTransition(int component, int transitionIndex, IBlockMatrix<double> matrix)
        {
            var macroMapping = LocalMacroStates[component];
            double transitionRate = TransitionRateProvider[transitionIndex];
            for (int targetIndex = 0; targetIndex < macroMapping.MicroStateCount; targetIndex++)
            {
                int targetMacroIndex;
                int targetMicroIndex;
                if (macroMapping.ToPartitionedIndex(targetIndex, out targetMacroIndex, out targetMicroIndex))
                {
                    // -1 means no source state leads to this target under the transition.
                    var sourceIndex = LocalStateTransitions.GetSourceState(component, transitionIndex, targetIndex);
                    int sourceMacroIndex;
                    int sourceMicroIndex;
                    if (sourceIndex != -1 && macroMapping.ToPartitionedIndex(sourceIndex, out sourceMacroIndex, out sourceMicroIndex))
                    {
                        var block = matrix.GetBlock(sourceMacroIndex, targetMacroIndex);
                        // += accumulates, so several local transitions between the same pair of
                        // states add their rates.
                        block[sourceMicroIndex, targetMicroIndex] += transitionRate;
                    }
                }
            }
        }

        private IBlockMatrix<double> CreateLocalTransitionMatrix(int component)
        {
            var result = CreateBlockMatrix(component);

            foreach (var transitionIndex in LocalStateTransitions.GetLocalTransitions(component))
            {
                CancellationToken.ThrowIfCancellationRequested();
                ProcessLocalTransition(component, transitionIndex, result);
            }

            return result;
        }

        private IBlockMatrix<double>[] CreateLocalTransitionMatrices()
        {
            var composers = new IBlockMatrix<double>[LocalStateTransitions.ComponentCount];

            for (int i = 0; i < composers.Length; i++)
            {
                CancellationToken.ThrowIfCancellationRequested();
                composers[i] = CreateLocalTransitionMatrix(i);
            }

            return composers;
        }

        /// <summary>
        /// Same walk as ProcessLocalTransition, but it stores 1 instead of the rate, because a
        /// synchronizing transition's rate is applied once as the weight of the whole Kronecker
        /// product term.
        /// </summary>
        private IBlockMatrix<double> CreateFactorMatrix(int component, int transitionIndex)
        {
            var result = CreateBlockMatrix(component);
            var macroMapping = LocalMacroStates[component];

            for (int targetIndex = 0; targetIndex < macroMapping.MicroStateCount; targetIndex++)
            {
                int targetMacroRowIndex;
                int targetMicroRowIndex;
                if (macroMapping.ToPartitionedIndex(targetIndex, out targetMacroRowIndex, out targetMicroRowIndex))
                {
                    var sourceIndex = LocalStateTransitions.GetSourceState(component, transitionIndex, targetIndex);
                    int sourceMacroIndex;
                    int sourceMicroIndex;
                    if (sourceIndex != -1 && macroMapping.ToPartitionedIndex(sourceIndex, out sourceMacroIndex, out sourceMicroIndex))
                    {
                        var block = result.GetBlock(sourceMacroIndex, targetMacroRowIndex);
                        block[sourceMicroIndex, targetMicroRowIndex] += 1;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only transitions this component synchronizes on get a key; AddSynchronizedTerm treats a
        /// missing key as the component not taking part.
        /// </summary>
        private Dictionary<int, IBlockMatrix<double>> CreateFactorMatrices(int component)
        {
            var result = new Dictionary<int, IBlockMatrix<double>>();
            foreach (int transitionIndex in LocalStateTransitions.GetSynchronizingTransitions(component))
            {
                IBlockMatrix<double> factors = CreateFactorMatrix(component, transitionIndex);
                result.Add(transitionIndex, factors);
            }

            return result;
        }

        private Dictionary<int, IBlockMatrix<double>>[] CreateFactorMatrices()
        {
            var factorMatrices = new Dictionary<int, IBlockMatrix<double>>[LocalStateTransitions.ComponentCount];

            for (int i = 0; i < factorMatrices.Length; i++)
                factorMatrices[i] = CreateFactorMatrices(i);

            return factorMatrices;
        }

        /// <summary>
        /// The block size is the product of the components' macro state sizes; e.g. source macro
        /// sizes (2, 3) give 6 rows, and target sizes (1, 3) give 3 columns.
        /// </summary>
        private IMatrix<double> ComposeBlock(IReadOnlyList<int> sourceMacroStates, IReadOnlyList<int> targetMacroStates,
            IBlockMatrix<double>[] localTransitionMatrices, Dictionary<int, IBlockMatrix<double>>[] factorMatrices)
        {
            long rows = 1;
            long columns = 1;
            for (int i = LocalStateTransitions.ComponentCount - 1; i >= 0; i--)
            {
                var mapping = LocalMacroStates[i];
                rows *= mapping.GetMacroStateSize(sourceMacroStates[i]);
                columns *= mapping.GetMacroStateSize(targetMacroStates[i]);
            }

            var terms = new List<IWeightedMatrix<double>>();
            AddLocalTerms(sourceMacroStates, targetMacroStates, localTransitionMatrices, rows, columns, terms);
            // Every synchronizing transition is tried; AddSynchronizedTerm adds nothing when the
            // transition cannot move between these macro states.
            foreach (int transitionIndex in LocalStateTransitions.GetAllSynchronizingTransitions())
            {
                AddSynchronizedTerm(sourceMacroStates, targetMacroStates, factorMatrices, transitionIndex, terms);
            }

            var block = Matrices.LinearCombination<double>(rows, columns, terms);
            return block;
        }

        /// <summary>
        /// Components are walked from the highest index down, so higher-indexed components sit
        /// further left in each Kronecker product.
        /// </summary>
        private void AddLocalTerms(IReadOnlyList<int> sourceMacroStates, IReadOnlyList<int> targetMacroStates,
            IBlockMatrix<double>[] localTransitionMatrices, long rows, long columns, List<IWeightedMatrix<double>> terms)
        {
            // A local transition changes only one component. If two or more components differ in
            // macro state, there are no local terms. If exactly one differs, only it may
            // contribute; if none differ, every component may.
            int changedComponent = -1;
            for (int k = LocalStateTransitions.ComponentCount - 1; k >= 0; k--)
                if (sourceMacroStates[k] != targetMacroStates[k])
                {
                    if (changedComponent != -1)
                        return;
                    changedComponent = k;
                }
            long leftDimension = 1;
            long previousDimension = 1;
            for (int i = LocalStateTransitions.ComponentCount - 1; i >= 0; i--)
            {
                int sourceIndex = sourceMacroStates[i];
                int targetIndex = targetMacroStates[i];
                var localTransitionMatrix = localTransitionMatrices[i].GetBlock(sourceIndex, targetIndex);
                if (!localTransitionMatrix.IsZero)
                {
                    if (changedComponent == -1 || changedComponent == i)
                    {
                        // leftDimension counts rows and previousDimension columns of the
                        // components already passed; they match whenever those components kept
                        // their macro state, giving a square left identity.
                        if (leftDimension != previousDimension)
                            throw new System.NotSupportedException("Inconsistent left identity matrix");

                        // Example: 24 rows, with components 2, 1 and 0 of sizes 2, 3 and 4. At
                        // component 1, leftDimension is 2 and L is 3×3, so the right identity has
                        // 24 / (2·3) = 4 and the term is I2 ⊗ L ⊗ I4.
                        long rightDimension = rows / (leftDimension * localTransitionMatrix.Rows);
                        long previous2Dimension = columns / (previousDimension * localTransitionMatrix.Columns);
                        if (rightDimension != previous2Dimension) throw new System.NotSupportedException("Inconsistent right identity matrix");
                        var factors = new List<IMatrix<double>>(3);
                        if (leftDimension != 0)
                            factors.Add(Matrices.Identity<double>(leftDimension));
                        factors.Add(localTransitionMatrix);
                        if (rightDimension != 0)
                            factors.Add(Matrices.Identity<double>(rightDimension));
                        terms.Add(GetTerm(factors).WithWeight(1));
                    }
                }
                // Dimensions grow even for zero or skipped blocks so that later components get the
                // correct left identity size.
                leftDimension *= localTransitionMatrix.Rows;
                previousDimension *= localTransitionMatrix.Columns;
            }
        }

        /// <summary>
        /// The term is the Kronecker product of each component's factor block, with identities for
        /// components that keep their state, weighted by the transition rate.
        /// </summary>
        private void AddSynchronizedTerm(IReadOnlyList<int> sourceMacroStates, IReadOnlyList<int> targetMacroStates,
            Dictionary<int, IBlockMatrix<double>>[] factorMatrices, int transitionIndex, List<IWeightedMatrix<double>> terms)
        {
            var factors = new List<IMatrix<double>>();
            bool isNonIdentityMatrixFound = false;
            for (int i = LocalStateTransitions.ComponentCount - 1; i >= 0; i--)
            {
                var sourceIndex = sourceMacroStates[i];
                var targetIndex = targetMacroStates[i];
                bool isIdentity = false;
                IBlockMatrix<double> block;
                // Components without a factor matrix do not take part, so they must keep their
                // macro state and get an identity; otherwise this block cannot arise.
                if (factorMatrices[i].TryGetValue(transitionIndex, out block))
                {
                    var matrix = block.GetBlock(sourceIndex, targetIndex);
                    // A zero factor block makes the whole product zero, so no term is added.
                    if (matrix.IsZero)
                        return;
                    if (matrix.IsIdentity)
                    {
                        isIdentity = true;
                        // An identity factor block still counts as a real move when it joins two
                        // different macro states.
                        isNonIdentityMatrixFound = isNonIdentityMatrixFound || (sourceIndex != targetIndex);
                    }
                    else
                    {
                        factors.Add(matrix);
                        isNonIdentityMatrixFound = true;
                    }
                }
                else if (sourceIndex == targetIndex)
                {
                    isIdentity = true;
                }
                else
                    return;

                if (isIdentity)
                    PushIdentity(i, sourceIndex, targetIndex, factors);
            }

            // A product of identities that moves no macro state would only add the rate to the
            // diagonal of a diagonal block, so it is dropped.
            if (!isNonIdentityMatrixFound)
                return;

            var term = GetTerm(factors);
            terms.Add(term.WithWeight(TransitionRateProvider[transitionIndex]));
        }

        /// <summary>
        /// Size 1 identities are skipped since they leave a Kronecker product unchanged, and sizes
        /// must agree because an identity factor must be square.
        /// </summary>
        private void PushIdentity(int component, int blockRow, int blockColumn, List<IMatrix<double>> factors)
        {
            var mapping = LocalMacroStates[component];
            long rows = mapping.GetMacroStateSize(blockRow);
            long columns = mapping.GetMacroStateSize(blockColumn);
            if (rows != columns)
                throw new System.NotSupportedException("Inconsistent identity matrix");

            if (rows == 1)
                return;

            if (factors.Count > 0)
            {
                var factor = factors[factors.Count - 1];
                if (factor.IsIdentity)
                {
                    // A trailing identity is merged, since I_a ⊗ I_b = I_ab; e.g. I3 followed by a
                    // size 4 identity becomes I12.
                    factors[factors.Count - 1] = Matrices.Identity<double>(rows * factor.Rows);
                    return;
                }
            }

            factors.Add(Matrices.Identity<double>(rows));
        }

        private static IMatrix<double> GetTerm(List<IMatrix<double>> factors)
        {
            IMatrix<double> term;
            switch (factors.Count)
            {
                // No factors means every component had macro size 1, so the block is 1×1.
                case 0:
                    term = Matrices.Identity<double>(1);
                    break;
                case 1:
                    term = factors[0];
                    break;
                default:
                    term = Matrices.KroneckerProduct(factors);
                    break;
            }

            return term;
        }

        /// <summary>
        /// Multiplying the matrix by a vector of -1 gives each row's negated sum, which
        /// ToMatrixWithDiagonal then uses as the diagonal.
        /// </summary>
        private void CalculateDiagonal()
        {
            CancellationToken.ThrowIfCancellationRequested();

            var minusIdentity = Vectors.Constant(GeneratorMatrix.Columns, -1d);
            var diagonal = OutputBufferProvider.GetVector<double>(GeneratorMatrix.Columns)
                .Split(GeneratorMatrix.RowBlockLengths.ToArray());
            // The input vector is split by column block lengths and the result by row block
            // lengths, to match the block matrix's layout.
            GeneratorMatrix.MultiplyFromRight(minusIdentity.Split(GeneratorMatrix.ColumnBlockLengths.ToArray()), diagonal);
            GeneratorMatrix = GeneratorMatrix.ToMatrixWithDiagonal(diagonal);
        }
    }
}
