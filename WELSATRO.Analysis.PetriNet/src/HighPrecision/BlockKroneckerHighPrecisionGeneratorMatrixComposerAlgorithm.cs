/*
 * Builds a block generator matrix for a Petri net model whose states are grouped into
 * per-component macro states, with one block per pair of reachable macro states. DoExecute first
 * numbers the reachable macro states densely, then records which transition ids move the full
 * model between each pair of them, then builds per-component 0/1 block matrices for each
 * transition from the component state spaces. AssembleGeneratorMatrix combines these into each
 * block as rate-weighted Kronecker products and finally adds a diagonal term so every row sums to
 * zero. The private fields carry state between these steps, so the construction methods must run
 * in that order.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.GeneratorComposer;
using WELSATRO.Analysis.PetriNet.MacroStates;
using WELSATRO.Analysis.PetriNet.StateSpace;
using PeterO.Numbers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELSATRO.Analysis.PetriNet.HighPrecision
{
    public class BlockKroneckerHighPrecisionGeneratorMatrixComposerAlgorithm :
        AbstractAlgorithm
    {
        /// <summary>
        /// Maps a dense reachable index (0, 1, 2, ...) to the macro state's index in the full
        /// mixed-radix product space; productToReachable is its inverse.
        /// </summary>
        private Dictionary<long, long> reachableToProduct;
        /// <summary>
        /// Looked up for every model marking, so each macro state a model marking falls into must
        /// be set in MacroStateSpaceReachability, otherwise the dictionary lookup throws.
        /// </summary>
        private Dictionary<long, long> productToReachable;
        /// <summary>
        /// One dictionary per component, keyed by transition id; each value has one block per pair
        /// of that component's macro states, holding a 1 for each micro-state move the transition
        /// makes. A transition absent from a component's dictionary has no arc in that component's
        /// state space.
        /// </summary>
        private Dictionary<int, IBlockMatrix<EFloat>>[] matrixRepository;
        /// <summary>
        /// Indexed by dense reachable indices; entry [from, to] holds the ids of the transitions
        /// that take some model marking from macro state from to macro state to, each id listed
        /// once however many markings produce it.
        /// </summary>
        private IMatrix<HashSet<int>> macroTransitionMatrix;

        [Dependency]
        public IBufferProvider OutputBufferProvider { get; set; }

        [Input]
        public EContext PrecisionContext { get; set; }

        [Input]
        public ITransitionRateProvider<EFloat> TransitionRateProvider { get; set; }

        [Input]
        public StateSpaceGraph ModelStateSpace { get; set; }

        [Input]
        public StateSpaceGraph[] ComponentStateSpaces { get; set; }

        [Input]
        public MacroMicroMapping[] ComponentMacroMappings { get; set; }

        [Input]
        public MixedRadixIndexer MacroStateSpaceIndexer { get; set; }

        [Input]
        public ProductBitArray MacroStateSpaceReachability { get; set; }

        [Output]
        public IBlockMatrix<EFloat> GeneratorMatrix { get; private set; }

        /// <summary>
        /// Maps a full model marking to its macro state's product index: for each component the
        /// marking is projected onto that component's places, found in the component state space,
        /// turned into that component's macro state number, and the per-component numbers are
        /// combined by the mixed-radix indexer. The stack buffer lives only for this call.
        /// </summary>
        private unsafe long GetMacroStateIndex(Marking marking)
        {
            int numberOfComponents = ComponentStateSpaces.GetLength(0);
            long* componentMacroStateNumbers = stackalloc long[numberOfComponents];
            for (int component = 0; component < numberOfComponents; component++)
            {
                long projectedHash = CreateProjectedHash(marking, component);
                long componentMicroStateNumber = ComponentStateSpaces[component].StatesByHash[projectedHash].Index;
                componentMacroStateNumbers[component] = ComponentMacroMappings[component].ToMacroState(componentMicroStateNumber);
            }

            return MacroStateSpaceIndexer.ToProductIndex(componentMacroStateNumbers);
        }

        /// <summary>
        /// Copies the marking's token counts at the component's place ids into a stack buffer and
        /// hashes them; the result is the key GetMacroStateIndex uses into that component's
        /// StatesByHash.
        /// </summary>
        private unsafe long CreateProjectedHash(Marking marking, int component)
        {
            var placeIds = ComponentStateSpaces[component].PlaceIds;
            var componentLength = placeIds.GetLength(0);
            int* projectedElements = stackalloc int[componentLength];
            ArrayUtils.ProjectElements(marking.State, placeIds, projectedElements);
            return ArrayUtils.CreateHash(projectedElements, componentLength);
        }

        /// <summary>
        /// Visits each model marking and each of its outgoing arcs, converts both ends to dense
        /// reachable indices and adds the arc's transition id to that entry. Needs the index
        /// dictionaries and the empty sets created in DoExecute first.
        /// </summary>
        private void ConstructMacroTransitionMatrix()
        {
            foreach (Marking fromMarking in ModelStateSpace.StatesByHash.Values)
            {
                long fromProduct = GetMacroStateIndex(fromMarking);
                long fromIndex = productToReachable[fromProduct];

                foreach (KeyValuePair<int, Marking> labelMarkingPair in fromMarking.ReachableMarkings)
                {
                    int transitionId = labelMarkingPair.Key;
                    Marking toMarking = labelMarkingPair.Value;

                    long toProduct = GetMacroStateIndex(toMarking);
                    long toIndex = productToReachable[toProduct];

                    macroTransitionMatrix[fromIndex, toIndex].Add(transitionId);
                }
            }
        }

        /// <summary>
        /// For each component, turns every arc of its state space into a 1 in that transition's
        /// block matrix: block [source macro, target macro], row and column given by the source's
        /// and target's micro indices relative to their macro states. Example: an arc from a state
        /// at relative index 2 in macro 1 to one at relative index 0 in macro 0 sets block (1, 0)
        /// entry [2, 0].
        /// </summary>
        private void ConstructTransitionMatrices()
        {
            for (int component = 0; component < ComponentStateSpaces.GetLength(0); component++)
            {
                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Constructing transition matrices for component {0}...", component + 1);

                var matrixForComponent = matrixRepository[component];
                MacroMicroMapping macroMicroMapping = ComponentMacroMappings[component];
                StateSpaceGraph stateSpace = ComponentStateSpaces[component];
                long macroStates = macroMicroMapping.MacroStateNumber;

                foreach (Marking marking in stateSpace.StatesByHash.Values)
                {
                    foreach (KeyValuePair<int, Marking> labelMarkingPair in marking.ReachableMarkings)
                    {
                        int transitionId = labelMarkingPair.Key;
                        Marking reachableMarking = labelMarkingPair.Value;

                        int fromMacroIndex = (int)macroMicroMapping.ToMacroState(marking.Index);
                        long fromMicroIndex = macroMicroMapping.GetRelativeMicroStateIndex(fromMacroIndex, marking.Index);
                        int toMacroIndex = (int)macroMicroMapping.ToMacroState(reachableMarking.Index);
                        long toMicroIndex = macroMicroMapping.GetRelativeMicroStateIndex(toMacroIndex, reachableMarking.Index);

                        // The block matrix for a transition is created the first time the
                        // component shows an arc for it, with every macro pair's block allocated
                        // as an empty sparse matrix sized by the two macro states' micro counts,
                        // so later arcs only set entries.
                        if (!matrixForComponent.ContainsKey(transitionId))
                        {
                            var matrices = new IMatrix<EFloat>[macroStates, macroStates];
                            for (int macroState1Index = 0; macroState1Index < macroStates; macroState1Index++)
                            {
                                for (int macroState2Index = 0; macroState2Index < macroStates; macroState2Index++)
                                {
                                    long microStates1Number = macroMicroMapping.MicroStateNumber(macroState1Index);
                                    long microStates2Number = macroMicroMapping.MicroStateNumber(macroState2Index);
                                    matrices[macroState1Index, macroState2Index] = OutputBufferProvider.GetSparseMatrix<EFloat>(microStates1Number, microStates2Number);
                                }
                            }
                            matrixForComponent[transitionId] = Matrices.FromBlocks(matrices);
                        }

                        // Repeated arcs with the same transition between the same micro states set
                        // the same entry to 1 again rather than adding up.
                        matrixForComponent[transitionId].GetBlock(fromMacroIndex, toMacroIndex)[fromMicroIndex, toMicroIndex] = EFloat.FromInt32(1);
                    }
                }
            }
        }

        /// <summary>
        /// Builds each generator block [from, to] as a linear combination of weighted Kronecker
        /// products. Transitions where exactly one component has a non-identity block are summed
        /// per component and wrapped with identities once at the end; every other transition gets
        /// its own Kronecker term. A diagonal term is then added to each diagonal block.
        /// </summary>
        private void AssembleGeneratorMatrix()
        {
            int numberOfReachableMacroStates = reachableToProduct.Count;
            int numberOfComponents = ComponentStateSpaces.GetLength(0);
            IMatrix<EFloat>[,] generator = new IMatrix<EFloat>[numberOfReachableMacroStates, numberOfReachableMacroStates];
            IVector<EFloat> ones;
            IBlockVector<EFloat> negativeDiagonalElements;

            for (int fromReachableIndex = 0; fromReachableIndex < numberOfReachableMacroStates; fromReachableIndex++)
            {
                long[] fromMacroStateIndices = MacroStateSpaceIndexer.ToMixedIndices(reachableToProduct[fromReachableIndex]);
                // Block row length is the product of the components' micro-state counts in this
                // macro state; macro states with 2, 3 and 4 micro states give 24.
                long fromMicroStates = fromMacroStateIndices.Select((smmi, ind) => ComponentMacroMappings[ind].MicroStateNumber(smmi)).Aggregate(1L, (acc, curr) => acc * curr);

                for (int toReachableIndex = 0; toReachableIndex < numberOfReachableMacroStates; toReachableIndex++)
                {
                    long[] toMacroStateIndices = MacroStateSpaceIndexer.ToMixedIndices(reachableToProduct[toReachableIndex]);
                    long toMicroStates = toMacroStateIndices.Select((smmi, ind) => ComponentMacroMappings[ind].MicroStateNumber(smmi)).Aggregate(1L, (acc, curr) => acc * curr);

                    CancellationToken.ThrowIfCancellationRequested();

                    List<IWeightedMatrix<EFloat>> weightedMatrices
                        = new List<IWeightedMatrix<EFloat>>(macroTransitionMatrix[fromReachableIndex, toReachableIndex].Count);

                    // One lazily created accumulator per component for the current block, shared
                    // by all transitions of this block that take the single-component path.
                    IMatrix<EFloat>[] componentSparseMatrices = new IMatrix<EFloat>[numberOfComponents];
                    foreach (int transitionId in macroTransitionMatrix[fromReachableIndex, toReachableIndex])
                    {
                        List<IMatrix<EFloat>> weightedMatrixComponents = new List<IMatrix<EFloat>>(numberOfComponents);
                        bool foundInfinite = false;
                        int anomalousComponent = -1;
                        for (int component = 0; component < numberOfComponents; component++)
                        {
                            var repo = matrixRepository[component];
                            if (repo.ContainsKey(transitionId))
                            {
                                int fromMacro = (int)fromMacroStateIndices[component];
                                int toMacro = (int)toMacroStateIndices[component];
                                // A component "anomalous" here has a non-identity block, whether
                                // or not its macro state changes. Exactly one such component lets the
                                // transition go into a per-component accumulator; two or more
                                // reset to -1 and fall through to the full Kronecker product.
                                if (!repo[transitionId].GetBlock(fromMacro, toMacro).IsIdentity)
                                {
                                    if (anomalousComponent == -1)
                                    {
                                        anomalousComponent = component;
                                    }
                                    else
                                    {
                                        anomalousComponent = -1;
                                        break;
                                    }
                                }
                            }
                        }
                        if (anomalousComponent != -1)
                        {
                            int fromMacro = (int)fromMacroStateIndices[anomalousComponent];
                            int toMacro = (int)toMacroStateIndices[anomalousComponent];
                            MacroMicroMapping mapping = ComponentMacroMappings[anomalousComponent];
                            IMatrix<EFloat> componentSparseMatrix = componentSparseMatrices[anomalousComponent];
                            // Allocated on first use, sized by that component's micro counts in
                            // the from and to macro states.
                            if (componentSparseMatrix == null)
                            {
                                componentSparseMatrix = OutputBufferProvider.GetSparseMatrix<EFloat>(
                                        mapping.MicroStateNumber(fromMacro),
                                        mapping.MicroStateNumber(toMacro));
                                componentSparseMatrices[anomalousComponent] = componentSparseMatrix;
                            }

                            IMatrix<EFloat> transitionBlock = matrixRepository[anomalousComponent][transitionId].GetBlock(fromMacro, toMacro);
                            // Adds the block, scaled by the transition rate converted to double,
                            // into the accumulator; the identities around it are added after all
                            // transitions of this block are seen.
                            transitionBlock.Accumulate(componentSparseMatrix, TransitionRateProvider[transitionId].ToDouble());
                            continue;
                        }

                        // Reached when no component, or at least two components, have a
                        // non-identity block. Each component contributes its block or an identity,
                        // in component order, to one Kronecker product.
                        for (int component = 0; component < numberOfComponents; component++)
                        {
                            long fromMacro = fromMacroStateIndices[component];
                            long toMacro = toMacroStateIndices[component];
                            MacroMicroMapping mapping = ComponentMacroMappings[component];
                            var repo = matrixRepository[component];
                            bool addIdentityMatrix = false;
                            if (!repo.ContainsKey(transitionId))
                            {
                                // A component without arcs for this transition can only stay put:
                                // identity if its macro state is unchanged, otherwise the
                                // transition cannot contribute to this block and its whole term is
                                // dropped.
                                if (fromMacro == toMacro)
                                {
                                    addIdentityMatrix = true;
                                }
                                else
                                {
                                    foundInfinite = true;
                                    break;
                                }
                            }
                            else
                            {
                                var matrix = repo[transitionId].GetBlock((int)fromMacro, (int)toMacro);
                                // A missing or all-zero block means no arc for this transition
                                // between these macro states in this component, so the product
                                // would be zero and the term is dropped.
                                if (matrix == null || matrix.IsZero)
                                {
                                    foundInfinite = true;
                                    break;
                                }

                                if (matrix.IsIdentity)
                                {
                                    addIdentityMatrix = true;
                                }
                                else
                                {
                                    weightedMatrixComponents.Add(matrix);
                                }
                            }

                            if (addIdentityMatrix)
                            {
                                // Identity size is the component's micro count in the from macro
                                // state; an identity of order 1 is left out because it does not
                                // change a Kronecker product.
                                long order = mapping.MicroStateNumber(fromMacro);
                                // Adjacent identities are merged into one larger identity, e.g.
                                // I(2) followed by I(3) becomes I(6), which keeps the product list
                                // short.
                                if (weightedMatrixComponents.Count > 0)
                                {
                                    IMatrix<EFloat> lastMatrix = weightedMatrixComponents[weightedMatrixComponents.Count - 1];
                                    if (lastMatrix.IsIdentity)
                                    {
                                        if (order > 1L)
                                        {
                                            weightedMatrixComponents[weightedMatrixComponents.Count - 1] = 
                                                Matrices.Identity<EFloat>(order * lastMatrix.Rows);
                                        }

                                        continue;
                                    }
                                }

                                if (order > 1L)
                                {
                                    weightedMatrixComponents.Add(Matrices.Identity<EFloat>(order));
                                }
                            }
                        }

                        if (!foundInfinite)
                        {
                            // Each product that survived every component is weighted by the
                            // transition's rate converted to double.
                            weightedMatrices.Add(Matrices.WithWeight(
                                Matrices.KroneckerProduct(weightedMatrixComponents),
                                TransitionRateProvider[transitionId].ToDouble()));
                        }
                    }

                    // Each nonzero accumulator becomes I(a) ⊗ A ⊗ I(b), where a and b are the
                    // products of the micro counts of the components before and after it in the
                    // from macro state. Example: counts 2, 3 and 4 with a 3×3 accumulator for
                    // component 1 give I(2) ⊗ A ⊗ I(4), a 24×24 term. Its weight is 1 because the
                    // rates were already applied during accumulation.
                    for (int component = 0; component < numberOfComponents; component++)
                    {
                        var componentSparseMatrix = componentSparseMatrices[component];
                        if (componentSparseMatrix == null || componentSparseMatrix.IsZero)
                        {
                            continue;
                        }

                        List<IMatrix<EFloat>> weightedMatrixComponents = new List<IMatrix<EFloat>>(3);
                        long order = 1L;
                        for(int c = 0; c < component; c++)
                        {
                            int fromMacro = (int)fromMacroStateIndices[c];
                            MacroMicroMapping mapping = ComponentMacroMappings[c];
                            order *= mapping.MicroStateNumber(fromMacro);
                        }

                        if (order != 1L)
                        {
                            weightedMatrixComponents.Add(
                                Matrices.Identity<EFloat>(order));
                        }

                        weightedMatrixComponents.Add(componentSparseMatrix);

                        order = 1L;
                        for (int c = component + 1; c < numberOfComponents; c++)
                        {
                            int fromMacro = (int)fromMacroStateIndices[c];
                            MacroMicroMapping mapping = ComponentMacroMappings[c];
                            order *= mapping.MicroStateNumber(fromMacro);
                        }

                        if (order != 1L)
                        {
                            weightedMatrixComponents.Add(
                                Matrices.Identity<EFloat>(order));
                        }

                        weightedMatrices.Add(Matrices.WithWeight(
                            Matrices.KroneckerProduct(weightedMatrixComponents), 1D));
                    }

                    // The block size is passed explicitly because weightedMatrices can be empty
                    // when no transition links these two macro states.
                    generator[fromReachableIndex, toReachableIndex] =
                        Matrices.LinearCombination<EFloat>(fromMicroStates, toMicroStates, weightedMatrices);
                }
            }

            // Block order follows the dense reachable numbering, so block i belongs to product
            // index reachableToProduct[i].
            GeneratorMatrix = Matrices.FromBlocks<EFloat>(generator);
            CancellationToken.ThrowIfCancellationRequested();
            ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Computing the diagonal blocks...");
            // Multiplying the generator by a vector of -1 gives each row's negated sum of all
            // entries so far; putting that on the diagonal makes every row sum to zero. Example: a
            // row with off-diagonal rates 2 and 3 gets a diagonal entry of -5.
            ones = Vectors.Constant<EFloat>(GeneratorMatrix.Columns, EFloat.FromDouble(-1));
            // The result is split by row block lengths and the input by column block lengths so
            // the block-wise product matches the generator's layout.
            negativeDiagonalElements = OutputBufferProvider.GetVector<EFloat>(GeneratorMatrix.Columns)
                .Split(GeneratorMatrix.RowBlockLengths.ToArray());

            GeneratorMatrix.MultiplyFromRight(
                ones.Split(GeneratorMatrix.ColumnBlockLengths.ToArray()),
                negativeDiagonalElements);

            for (int blockIndex = 0; blockIndex < negativeDiagonalElements.BlockLengths.Count; blockIndex++)
            {
                // The cast relies on every block having been built by Matrices.LinearCombination;
                // IndexOfDiagonal then records the position of the diagonal term just appended
                // among the block's terms.
                ILinearCombinationMatrix<EFloat> diagonalBlock =
                    (ILinearCombinationMatrix<EFloat>)GeneratorMatrix.GetBlock(blockIndex, blockIndex);
                diagonalBlock.Terms.Add(Matrices.WithWeight(Matrices.Diagonal<EFloat>(
                    negativeDiagonalElements.GetBlock(blockIndex)), 1.0D));
                diagonalBlock.IndexOfDiagonal = diagonalBlock.Terms.Count - 1;
            }
        }

        /// <summary>
        /// Runs the steps in dependency order (dense numbering of reachable macro states, the macro
        /// transition sets, the per-component transition matrices, then assembly), checking for
        /// cancellation between them.
        /// </summary>
        protected override void DoExecute()
        {
            reachableToProduct = new Dictionary<long, long>();
            // Dense indices follow product index order: with bits 0, 3 and 4 set,
            // reachableToProduct is {0→0, 1→3, 2→4} and productToReachable is {0→0, 3→1, 4→2}.
            for (int iS = 0; iS < MacroStateSpaceReachability.Length; iS++)
            {
                if (MacroStateSpaceReachability[iS])
                {
                    reachableToProduct.Add(reachableToProduct.Count, iS);
                }
            }

            productToReachable = reachableToProduct.ToDictionary(kv => kv.Value, kv => kv.Key);

            macroTransitionMatrix = Matrices.NewGeneralMatrix<HashSet<int>>(reachableToProduct.Count, reachableToProduct.Count);
            // Every entry gets its own empty set, because ConstructMacroTransitionMatrix adds to
            // entries without checking them first.
            for (int from = 0; from < macroTransitionMatrix.Rows; from++)
            {
                for (int to = 0; to < macroTransitionMatrix.Columns; to++)
                {
                    macroTransitionMatrix[from, to] = new HashSet<int>();
                }
            }

            CancellationToken.ThrowIfCancellationRequested();
            ProgressReporter.ReportMessage(ReportMessageLevel.Info,
                "Constructing the ({0:N0} X {0:N0}) macro transition matrix...",
                macroTransitionMatrix.Rows);
            ConstructMacroTransitionMatrix();

            int components = ComponentStateSpaces.GetLength(0);
            matrixRepository = new Dictionary<int, IBlockMatrix<EFloat>>[components];
            for (int component = 0; component < components; component++)
            {
                // The transition count is only a capacity hint; keys are added lazily for
                // transitions that actually have arcs in the component.
                matrixRepository[component] = new Dictionary<int, IBlockMatrix<EFloat>>(TransitionRateProvider.NumberOfTransitions);
            }

            CancellationToken.ThrowIfCancellationRequested();
            ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Constructing transition matrices...");
            ConstructTransitionMatrices();

            CancellationToken.ThrowIfCancellationRequested();
            ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Assembling the generator matrix...");
            AssembleGeneratorMatrix();
            ProgressReporter.ReportMessage(ReportMessageLevel.Info,
                "The ({0:N0} X {1:N0}) generator matrix assembled with block lengths: [{2}]",
                GeneratorMatrix.Rows, GeneratorMatrix.Columns,
                string.Join("|", GeneratorMatrix.ColumnBlockLengths.Select(bl => bl.ToString())));
        }
    }
}
