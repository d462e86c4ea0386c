/*
 * Builds a block-structured generator matrix in EFloat arithmetic, with one block for every
 * ordered pair of global macro states. Each component first gets a local block matrix holding the
 * rates of its own transitions. It also gets one 0/1 factor matrix per synchronizing transition it
 * takes part in, and both kinds are partitioned by that component's local macro states. Each
 * global block is then a linear combination of Kronecker products: identity-padded local terms,
 * plus one product per synchronizing transition with its rate as a trailing 1 by 1 factor.
 * Components are taken from the last index down, so the last component is the leftmost Kronecker
 * factor, and finally the diagonal is set to the negated row sums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.DecisionDiagram;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.MacroStates;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using PeterO.Numbers;

namespace WELSATRO.Analysis.PetriNet.HighPrecision
{
    public class HighPrecisionEddBlockKroneckerGeneratorMatrixComposerAlgorithm : AbstractAlgorithm
    {
        /// <summary>
        /// Supplies the zero sparse blocks, the 1 by 1 rate matrices and the vector used when
        /// computing the diagonal.
        /// </summary>
        [Dependency]
        public IBufferProvider OutputBufferProvider { get; set; }


        [Input]
        public ITransitionRateProvider<EFloat> TransitionRateProvider { get; set; }

        [Input]
        public EContext PrecisionContext { get; set; }

        [Input]
        public ISymbolicStateSpace MacroStateSpace { get; set; }

        [Input]
        public IIndependentLocalStateTransitions LocalStateTransitions { get; set; }

        /// <summary>
        /// One mapping per component, indexed like the components of LocalStateTransitions; it
        /// splits each component's micro states into macro states and reports each macro state's
        /// size.
        /// </summary>
        [Input]
        public ILocalStateMapping[] LocalMacroStates { get; set; }


        /// <summary>
        /// Set only by DoExecute: first the assembled blocks without the diagonal, then replaced by
        /// CalculateDiagonal.
        /// </summary>
        [Output]
        public IBlockMatrix<EFloat> GeneratorMatrix { get; private set; }


        protected override void DoExecute()
        {
            // construct the transition matrix of each local component
            ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Constructing local transition matrices...");
            // Local matrices and factor matrices are built once here and only read by every block
            // composed below.
            var localTransitionMatrices = CreateLocalTransitionMatrices();
            
            // construct the factor matrices of the synchronizing transitions
            ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Constructing synchronizing transition matrices...");
            var factorMatrices = CreateFactorMatrices();

            // compose the term for each submatrix
            ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Assembling the generator matrix...");
            var blocks = new IMatrix<EFloat>[MacroStateSpace.Size, MacroStateSpace.Size];
            // Two independent iterators over the same unrestricted space, so every ordered
            // (source, target) pair is visited; Indices gives the per-component macro states and
            // CurrentValue the global block position.
            var macroStateIterator = MacroStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.Unrestricted());
            var macroStateIterator2 = MacroStateSpace.CreateIterator(SymbolicStateSpaceIteratorGuides.Unrestricted());

            while (macroStateIterator.MoveNext())
            {
                // Reset restarts the inner walk for each outer macro state; without it only the
                // first row of blocks would be filled.
                macroStateIterator2.Reset();

                while (macroStateIterator2.MoveNext())
                {
                    CancellationToken.ThrowIfCancellationRequested();
                    // Every pair is composed, including pairs that no transition connects; those
                    // reach LinearCombination with an empty term list.
                    var block = ComposeBlock(macroStateIterator.Indices, macroStateIterator2.Indices, localTransitionMatrices, factorMatrices);
                    blocks[macroStateIterator.CurrentValue, macroStateIterator2.CurrentValue] = block;
                }
            }

            GeneratorMatrix = Matrices.FromBlocks(blocks);

            // computing the diagonal
            ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Computing the diagonal blocks...");
            CalculateDiagonal();

            ProgressReporter.ReportMessage(ReportMessageLevel.Info, "The ({0:N0} X {1:N0}) generator matrix assembled with block lengths: [{2}]",
                GeneratorMatrix.Rows, GeneratorMatrix.Columns, string.Join("|", GeneratorMatrix.ColumnBlockLengths.Select(bl => bl.ToString())));
        }

        #region Create the local transition matrix

        /// <summary>
        /// Creates an all-zero block matrix for one component, with one sparse block per pair of
        /// its local macro states. Rows are sized by the source macro state and columns by the
        /// target one. Example: macro states of sizes 2 and 3 give blocks of 2x2, 2x3, 3x2 and 3x3.
        /// </summary>
        IBlockMatrix<EFloat> CreateBlockMatrix(int component)
        {
            var localMacroStates = LocalMacroStates[component];
            var blockCount = localMacroStates.MacroStateCount;
            var blocks = new IMatrix<EFloat>[blockCount, blockCount];

            // construct the blocks
            for (int blockRow = 0; blockRow < blockCount; blockRow++)
                for (int blockCol = 0; blockCol < blockCount; blockCol++)
                {
                    var rows = localMacroStates.GetMacroStateSize(blockRow);
                    var cols = localMacroStates.GetMacroStateSize(blockCol);
                    blocks[blockRow, blockCol] = OutputBufferProvider.GetSparseMatrix<EFloat>(rows, cols);
                }

            return Matrices.FromBlocks(blocks);
        }

        /// <summary>
        /// Adds one local transition's rate to a component's matrix. It walks every micro state as
        /// a possible target and asks LocalStateTransitions for the source that leads there, which
        /// is -1 when there is none. Both states are mapped to (macro state, inner index) pairs and
        /// the rate is added at that position, so the row is the source and the column the target.
        /// States that ToPartitionedIndex rejects are skipped.
        /// </summary>
        void ProcessLocalTransition(int component, int transitionIndex, IBlockMatrix<EFloat> matrix)
        {
            var localMacroStates = LocalMacroStates[component];

            var transitionRate = TransitionRateProvider[transitionIndex];

            for (int microState = 0; microState < localMacroStates.MicroStateCount; microState++)
            {
                // determine the target local position
                int blockColumn, innerColumn;
                if (localMacroStates.ToPartitionedIndex(microState, out blockColumn, out innerColumn))
                {
                    // determine the source local position
                    var sourceLocalState = LocalStateTransitions.GetSourceState(component, transitionIndex, microState);

                    int blockRow, innerRow;
                    if (sourceLocalState != -1 &&
                        localMacroStates.ToPartitionedIndex(sourceLocalState, out blockRow, out innerRow))
                    {
                        var block = matrix.GetBlock(blockRow, blockColumn);
                        // Adding rather than assigning lets several local transitions between the
                        // same two states sum their rates under PrecisionContext.
                        block[innerRow, innerColumn] = block[innerRow, innerColumn].Add(transitionRate, PrecisionContext);
                    }
                }
            }
        }

        /// <summary>
        /// Fills a fresh zero block matrix with every local transition of the component, in the
        /// order GetLocalTransitions yields them.
        /// </summary>
        IBlockMatrix<EFloat> CreateLocalTransitionMatrix(int component)
        {
            var localTransitionMatrix = CreateBlockMatrix(component);

            // fill it in with the transitions from this component
            foreach (var transitionIndex in LocalStateTransitions.GetLocalTransitions(component))
            {
                CancellationToken.ThrowIfCancellationRequested();
                ProcessLocalTransition(component, transitionIndex, localTransitionMatrix);
            }

            return localTransitionMatrix;
        }


        /// <summary>
        /// One local matrix per component, indexed by component number.
        /// </summary>
        IBlockMatrix<EFloat>[] CreateLocalTransitionMatrices()
        {
            var matrix = new IBlockMatrix<EFloat>[LocalStateTransitions.ComponentCount];

            for (int componentIndex = 0; componentIndex < matrix.Length; componentIndex++)
            {
                CancellationToken.ThrowIfCancellationRequested();
            
                // create the local transition matrix
                matrix[componentIndex] = CreateLocalTransitionMatrix(componentIndex);
            }

            return matrix;
        }

        #endregion

        #region Create the factor matrices for synchronization rates

        /// <summary>
        /// Same walk as ProcessLocalTransition but writes 1 instead of the rate, giving a 0/1
        /// marker matrix of source-to-target local moves. The rate is multiplied in once per global
        /// term in AddSynchronizedTerm instead of once per component involved.
        /// </summary>
        IBlockMatrix<EFloat> CreateFactorMatrix(int component, int transitionIndex)
        {
            var localTransitionMatrix = CreateBlockMatrix(component);
            var localMacroStates = LocalMacroStates[component];

            // fill it in with the transitions from this component
            for (int microState = 0; microState < localMacroStates.MicroStateCount; microState++)
            {
                // determine the target local position
                int blockColumn, innerColumn;
                if (localMacroStates.ToPartitionedIndex(microState, out blockColumn, out innerColumn))
                {
                    // determine the source local position
                    var sourceLocalState = LocalStateTransitions.GetSourceState(component, transitionIndex, microState);

                    int blockRow, innerRow;
                    if (sourceLocalState != -1 &&
                        localMacroStates.ToPartitionedIndex(sourceLocalState, out blockRow, out innerRow))
                    {
                        var block = localTransitionMatrix.GetBlock(blockRow, blockColumn);
                        block[innerRow, innerColumn] = block[innerRow, innerColumn].Add(EFloat.One, PrecisionContext);
                    }
                }
            }

            return localTransitionMatrix;
        }

        /// <summary>
        /// Keyed by transition index; a component that takes no part in a synchronizing transition
        /// has no entry, which AddSynchronizedTerm treats as an identity or as a blocked move.
        /// Dictionary.Add throws if the same index is yielded twice.
        /// </summary>
        Dictionary<int, IBlockMatrix<EFloat>> CreateFactorMatrices(int component)
        {
            var localFactorMatrices = new Dictionary<int, IBlockMatrix<EFloat>>();

            foreach (var transitionIndex in LocalStateTransitions.GetSynchronizingTransitions(component))
            {
                var localTransitionMatrix = CreateFactorMatrix(component, transitionIndex);
                localFactorMatrices.Add(transitionIndex, localTransitionMatrix);
            }

            return localFactorMatrices;
        }

        Dictionary<int, IBlockMatrix<EFloat>>[] CreateFactorMatrices()
        {
            var matrix = new Dictionary<int, IBlockMatrix<EFloat>>[LocalStateTransitions.ComponentCount];

            for (int componentIndex = 0; componentIndex < matrix.Length; componentIndex++)
            {
                // create the local transition matrix
                matrix[componentIndex] = CreateFactorMatrices(componentIndex);
            }

            return matrix;
        }

        #endregion


        #region Compose the term of each chunk

        /// <summary>
        /// Composes the block between one source and one target global macro state. Its dimensions
        /// are the products of the component macro state sizes; for example, source sizes 2 and 3
        /// give 6 rows. Local and synchronized terms are collected as weighted matrices and summed
        /// by LinearCombination.
        /// </summary>
        IMatrix<EFloat> ComposeBlock(IReadOnlyList<int> sourceMacroStates, IReadOnlyList<int> targetMacroStates, IBlockMatrix<EFloat>[] localTransitionMatrices, Dictionary<int, IBlockMatrix<EFloat>>[] factorMatrices)
        {
            // determine the size of the submatrix
            long rows = 1, columns = 1;
            for (int component = LocalStateTransitions.ComponentCount - 1; component >= 0; component--)
            {
                var localMacroStates = LocalMacroStates[component];
                rows *= localMacroStates.GetMacroStateSize(sourceMacroStates[component]);
                columns *= localMacroStates.GetMacroStateSize(targetMacroStates[component]);
            }

            // the set available for computing rates of this chunk
            var terms = new List<IWeightedMatrix<EFloat>>();

            // add the local transition matrices to the term set
            AddLocalTerms(sourceMacroStates, targetMacroStates, localTransitionMatrices, rows, columns, terms);

            // for each synchronized transition, compose a Kronecker product of local state markers, while respecting the constraints of existence of the transition
            foreach (var transitionIndex in LocalStateTransitions.GetAllSynchronizingTransitions())
                AddSynchronizedTerm(sourceMacroStates, targetMacroStates, factorMatrices, transitionIndex, terms);

            return Matrices.LinearCombination(rows, columns, terms);
        }

        /// <summary>
        /// Appends identity-padded local terms for a block. If two or more components change macro
        /// state, no single local transition can connect the block and nothing is added. If exactly
        /// one changes, only that component's term is used, and if none change, every component's
        /// nonzero diagonal block contributes.
        /// </summary>
        void AddLocalTerms(IReadOnlyList<int> sourceMacroStates, IReadOnlyList<int> targetMacroStates, IBlockMatrix<EFloat>[] localTransitionMatrices, long rows, long columns, List<IWeightedMatrix<EFloat>> terms)
        {
            // deal with local transitions
            // a transition of component S^i can happen only if it happens between two macro states in S^i, but all other components of S must not move
            // determine the component which *may* move
            var movingComponent = -1;
            // Walks from the last component down; the early return fires as soon as a second
            // differing component is found.
            for (int component = LocalStateTransitions.ComponentCount - 1; component >= 0; component--)
            {
                if (sourceMacroStates[component] != targetMacroStates[component])
                {
                    if (movingComponent != -1)
                        return;
                    movingComponent = component;
                }
            }

            // add the local transition terms, with id matrices on the sides
            var columnIdentitySize = 1L;
            var rowIdentitySize = 1L;
            // The left identity covers the components already visited (higher indices) and the
            // right identity the rest. Example with sizes 2 (index 0) and 3 (index 1), 6 rows:
            // component 1 gives I1 ⊗ T1 ⊗ I2, then component 0 gives I3 ⊗ T0 ⊗ I1.
            for (int component = LocalStateTransitions.ComponentCount - 1; component >= 0; component--)
            {
                var sourceState = sourceMacroStates[component];
                var targetState = targetMacroStates[component];
                var term = localTransitionMatrices[component].GetBlock(sourceState, targetState);
                if (!term.IsZero && (movingComponent == -1 || movingComponent == component))
                {
                    // Padding identities must be square; this holds because every component except
                    // the moving one keeps its macro state, as the loop above ensures.
                    if (columnIdentitySize != rowIdentitySize)
                        throw new NotSupportedException("Inconsistent left identity matrix");

                    // The right identity size is what remains of the block dimension after
                    // dividing out the left identity and the term.
                    var columnIdentitySizeRight = rows / (columnIdentitySize * term.Rows);
                    var rowIdentitySizeRight = columns / (rowIdentitySize * term.Columns);
                    if (columnIdentitySizeRight != rowIdentitySizeRight)
                        throw new NotSupportedException("Inconsistent right identity matrix");

                    var termFactors = new List<IMatrix<EFloat>>(3);
                    if (columnIdentitySize != 0)
                        termFactors.Add(Matrices.Identity<EFloat>(columnIdentitySize));

                    termFactors.Add(term);

                    if (columnIdentitySizeRight != 0)
                        termFactors.Add(Matrices.Identity<EFloat>(columnIdentitySizeRight));

                    terms.Add(GetTerm(termFactors).WithWeight(1.0));
                }

                // Sizes advance even for skipped or zero terms, so later components get the
                // correct left padding.
                columnIdentitySize *= term.Rows;
                rowIdentitySize *= term.Columns;
            }
        }

        /// <summary>
        /// Appends the Kronecker term of one synchronizing transition for this block, or nothing.
        /// For each component it takes the factor block between the source and target macro states.
        /// It uses an identity where that block is an identity or the component takes no part. It
        /// gives up as soon as a factor is zero or a non-participating component would have to
        /// change macro state.
        /// </summary>
        void AddSynchronizedTerm(IReadOnlyList<int> sourceMacroStates, IReadOnlyList<int> targetMacroStates, Dictionary<int, IBlockMatrix<EFloat>>[] factorMatrices, int transitionIndex, List<IWeightedMatrix<EFloat>> terms)
        {
            // collect all factors needed for this transition
            var relevantTransition = false;
            var factors = new List<IMatrix<EFloat>>();
            for (int component = LocalStateTransitions.ComponentCount - 1; component >= 0; component--)
            {
                var sourceState = sourceMacroStates[component];
                var targetState = targetMacroStates[component];

                var identityMatrix = false;

                // the factor might no exist within this local component at all
                IBlockMatrix<EFloat> factor;
                if (factorMatrices[component].TryGetValue(transitionIndex, out factor))
                {
                    var blockFactor = factor.GetBlock(sourceState, targetState);

                    if (blockFactor.IsZero)
                    {
                        // overall this chunk is zero because one above factor is zero
                        return;
                    }
                    else if (blockFactor.IsIdentity)
                    {
                        identityMatrix = true;
                        // An identity block across two different macro states still moves the
                        // state, so it makes the term relevant.
                        relevantTransition |= sourceState != targetState;
                    }
                    else
                    {
                        factors.Add(blockFactor);
                        relevantTransition = true;
                    }
                }
                else
                {
                    // we don't have a factor for this component: it takes an identity matrix
                    if (sourceState == targetState)
                        identityMatrix = true;
                    else
                        return;
                }

                if (identityMatrix)
                    PushIdentity(component, sourceState, targetState, factors);
            }

            // When every factor was an identity on unchanged macro states, the product would only
            // map each state to itself, so no term is added.
            if (!relevantTransition)
                return;


            // the rate enters as a 1 by 1 factor so that it keeps its full precision
            var rateFactor = OutputBufferProvider.GetSparseMatrix<EFloat>(1, 1);
            rateFactor[0, 0] = TransitionRateProvider[transitionIndex];
            // Appended last, the 1 by 1 factor scales the product without changing its dimensions.
            factors.Add(rateFactor);

            // compose the final matrix
            var resultTerm = GetTerm(factors);
            
            // add weighted product of the factors
            terms.Add(resultTerm.WithWeight(1.0));
            }

        /// <summary>
        /// Appends an identity of the macro state size for a component, merging it with a trailing
        /// identity since I_a ⊗ I_b = I_(ab). Example: a trailing I2 and a size-3 macro state
        /// become I6. Size 1 is skipped because a 1 by 1 identity leaves a Kronecker product
        /// unchanged.
        /// </summary>
        void PushIdentity(int component, int blockRow, int blockColumn, List<IMatrix<EFloat>> factors)
        {
            var localMacroStates = LocalMacroStates[component];
            var rows = localMacroStates.GetMacroStateSize(blockRow);
            var columns = localMacroStates.GetMacroStateSize(blockColumn);

            if (rows != columns)
                throw new NotSupportedException("Inconsistent identity matrix");
                if (rows == 1)
                return;

            if (factors.Count > 0)
            {
                var lastFactor = factors[factors.Count - 1];
                if (lastFactor.IsIdentity)
                {
                    factors[factors.Count - 1] = Matrices.Identity<EFloat>(rows * lastFactor.Rows);
                return;
                }
            }

            factors.Add(Matrices.Identity<EFloat>(rows));
        }

        /// <summary>
        /// Zero factors give a 1 by 1 identity; a single factor is returned as is, so no product is
        /// built.
        /// </summary>
        IMatrix<EFloat> GetTerm(List<IMatrix<EFloat>> factors)
        {
            switch (factors.Count)
            {
                case 0:
                    return Matrices.Identity<EFloat>(1);
                case 1:
                    return factors[0];
                default:
                    return Matrices.KroneckerProduct(factors);
            }
        }
        #endregion

        /// <summary>
        /// Multiplies the generator by a vector of -1 entries, split to match the column blocks, so
        /// each output entry is the negated sum of its row; that vector then becomes the diagonal.
        /// Example: a row whose only entries are 0.5 and 1.5 off the diagonal gets -2.
        /// </summary>
        void CalculateDiagonal()
        {
            CancellationToken.ThrowIfCancellationRequested();

            var oneVector = Vectors.Constant(GeneratorMatrix.Columns, EFloat.FromDouble(-1));
            var outputVector = OutputBufferProvider.GetVector<EFloat>(GeneratorMatrix.Columns).Split(GeneratorMatrix.RowBlockLengths.ToArray());

            GeneratorMatrix.MultiplyFromRight(oneVector.Split(GeneratorMatrix.ColumnBlockLengths.ToArray()), outputVector);

            GeneratorMatrix = GeneratorMatrix.ToMatrixWithDiagonal(outputVector, false);
        }
    }
}
