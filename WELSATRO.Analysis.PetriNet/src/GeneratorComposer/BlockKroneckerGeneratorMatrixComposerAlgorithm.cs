using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.Common.Math;
using WELSATRO.Analysis.Common.Math.Matrix;
using WELSATRO.Analysis.Common.Math.Vector;
using WELSATRO.Analysis.PetriNet.MacroStates;
using WELSATRO.Analysis.PetriNet.StateSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WELSATRO.Analysis.PetriNet.GeneratorComposer
{
    public class BlockKroneckerGeneratorMatrixComposerAlgorithm : AbstractAlgorithm
    {
        #region --- Dependencies ---

        [Dependency]
        public IBufferProvider OutputBufferProvider { get; set; }

        #endregion --- Dependencies ---

        #region --- Inputs ---

        [Input]
        public ITransitionRateProvider<double> TransitionRateProvider { get; set; }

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

        #endregion --- Inputs ---

        #region --- Outputs ---

        [Output]
        public IBlockMatrix<double> GeneratorMatrix { get; private set; }

        #endregion --- Outputs ---

        #region --- Private data members ---

        private Dictionary<long, long> reachableToProduct;
        private Dictionary<long, long> productToReachable;
        private Dictionary<int, IBlockMatrix<double>>[] matrixRepository;
        private IMatrix<HashSet<int>> macroTransitionMatrix;

        #endregion --- Private data members ---

        /// <summary>
        /// Finds the index of the macro state corresponding to the specified hash of a microscopic state.
        /// </summary>
        /// <param name="marking">A microscopic state (marking).</param>
        /// <returns>The index of the macro state corresponding to the given marking.</returns>
        /// <remarks>
        /// This method is paramount to the performance of creation of macro transition matrix and transition type matrices.
        /// It significantly effects performance and therefore could be a subject of further optimization.
        /// </remarks>
        private unsafe long GetMacroStateIndex(Marking marking)
        {
            // The product index combines one macro state per component, so the component order
            // here must match the indexer's radices.
            int n = ComponentStateSpaces.GetLength(0);
            // Memory comes from the stack and is freed on return, so it allocates nothing on the
            // heap per call. Its size grows with the number of components.
            long* cms = stackalloc long[n];

            for (int i = 0; i < n; i++)
            {
                // 1. Create/find the hash of the projection of the marking onto this component.
                //    Mind that all ICs will be included in every component.
                long hash = CreateProjectedHash(marking, i);

                // 2. Find the corresponding state index of the projection
                long stateIndex = ComponentStateSpaces[i].StatesByHash[hash].Index;

                // 3. Convert this index to the index of corresponding macro state
                cms[i] = ComponentMacroMappings[i].ToMacroState(stateIndex);
            }

            return MacroStateSpaceIndexer.ToProductIndex(cms);
        }

        /// <summary>
        /// Creates the hash of projection of the marking onto the specified component.
        /// The method assumes that the initial conditions are included in the place set of all components
        /// and therefore are a part of the hash of each component.
        /// </summary>
        /// <param name="marking">The global model's marking.</param>
        /// <param name="component">The index of the component.</param>
        /// <returns>The hash of the projection of the marking for the specified component.</returns>
        private unsafe long CreateProjectedHash(Marking marking, int component)
        {
            // 1. Retrieve the place mapping of the specified component
            int[] placeMap = ComponentStateSpaces[component].PlaceIds;
            int placeCount = placeMap.GetLength(0);

            // Sized by the number of places in the component; it is filled by the projection and
            // only used within this call.
            int* tokensInPlaces = stackalloc int[placeCount];

            // 2. Find the tokens located in the places of the componnet
            ArrayUtils.ProjectElements(marking.State, placeMap, tokensInPlaces);

            // 3. Calculate the hash for the found projection and return
            return ArrayUtils.CreateHash(tokensInPlaces, placeCount);
        }

        /// <summary>
        /// Constructs a common macro-transition matrix of the model. Each element of the matrix is a collection
        /// of microscopic transition that cause the change from one macro-state to another. It is necessary that
        /// all transition that are a part of the returned collection must be active in the microscopic domain
        /// simanteneously, in other words they must all be active in microscopic model. This is unlike the macro-
        /// transition matrices of the each component which are built by assuming all component states included in
        /// global state space, therefore some transitions might not be active in the global scope, but they still
        /// would show at least one active transition in global scope. 
        /// </summary>
        private void ConstructMacroTransitionMatrix()
        {
            foreach (var macroStateEntry in this.ModelStateSpace.StatesByHash)
            {
                Marking marking = macroStateEntry.Value;

                // Find the product index of the source macro-state
                long fromMacroPSSMX = GetMacroStateIndex(marking);
                // Throws if a model state maps to a macro state flagged unreachable. The
                // reachability bits must cover every macro state of the model states.
                long fromMacroRSSMX = this.productToReachable[fromMacroPSSMX];

                // Iterate through microscopic trasnsition that simanteneously are active from this macro-state
                foreach (var transitionMarkingEntry in marking.ReachableMarkings)
                {
                    // Retrieve the target marking and find its macro-state
                    Marking toMarking = transitionMarkingEntry.Value;
                    long toMacroPSSMX = GetMacroStateIndex(toMarking);
                    long toMacroRSSMX = this.productToReachable[toMacroPSSMX];

                    // Register this transition index as a part of the macro-transition matrix
                    // In essence, the matrix element contains a collection of microscopic transition indexes
                    this.macroTransitionMatrix[fromMacroRSSMX, toMacroRSSMX].Add((int) transitionMarkingEntry.Key);
                }
            }
        }

        /// <summary>
        /// Constructs the transition matrices for each component. Each element of the matrix is either 1 or 0, 1 indicating an accessible transition.
        /// The rows and columns of the matrix are actually part of the block matrix containing the transitions of the component for the specific
        /// transition and they are associated with the microscopic states.
        /// </summary>
        private void ConstructTransitionMatrices()
        {
            for (int i = 0; i < this.ComponentStateSpaces.GetLength(0); i++)
            {
                this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Constructing transition matrices for component {0}...", i + 1);

                // 1. Get the matrix repository and other informations necessary for the component
                Dictionary<int, IBlockMatrix<double>> tMatrices = this.matrixRepository[i];
                MacroMicroMapping macroMicroMap = this.ComponentMacroMappings[i];
                StateSpaceGraph componentSpace = this.ComponentStateSpaces[i];
                long macroStateNumber = macroMicroMap.MacroStateNumber;

                // 2. Iterate throug all of the transitions, create transition matrices and set the necessary element to 1
                foreach (var markingEntry in componentSpace.StatesByHash.Values)
                {
                    foreach (var transitionMarkingEntry in markingEntry.ReachableMarkings)
                    {
                        int transitionIndex = (int) transitionMarkingEntry.Key;

                        // Block row and column are picked from the macro states of the source and
                        // target; the element within the block uses the index relative to that
                        // macro state.
                        int fromMacroState = (int) macroMicroMap.ToMacroState(markingEntry.Index);

                        long rowId = macroMicroMap.GetRelativeMicroStateIndex(fromMacroState, markingEntry.Index);

                        int toMacroIndex = (int) macroMicroMap.ToMacroState(transitionMarkingEntry.Value.Index);
                        long columnId = macroMicroMap.GetRelativeMicroStateIndex(toMacroIndex, transitionMarkingEntry.Value.Index);

                        // We need to add the transition for this component
                        if (!tMatrices.ContainsKey(transitionIndex))
                        {
                            // We should create the transition matrix as a block matrix with corresponding number of sparse blocks
                            IMatrix<double>[,] blocks = new IMatrix<double>[macroStateNumber, macroStateNumber];
                            for (int m = 0; m < macroStateNumber; m++)
                            {
                                for (int n = 0; n < macroStateNumber; n++)
                                {
                                    long nStatesInBlockRow = macroMicroMap.MicroStateNumber(m);
                                    long nStatesInBlockColumn = macroMicroMap.MicroStateNumber(n);

                                    blocks[m, n] = this.OutputBufferProvider.GetSparseMatrix<double>(nStatesInBlockRow, nStatesInBlockColumn);
                                }
                            }
                            tMatrices[transitionIndex] = Matrices.FromBlocks(blocks:blocks);
                        }

                        // And set the (rowId, columnId) element in the block equal to 1
                        tMatrices[transitionIndex].GetBlock(fromMacroState, toMacroIndex)[rowId, columnId] = 1.0;
                    }
                }
            }
        }

        #region --- Generator Matrix Assembly ---

        /// <summary>
        /// Assembles the final generator matrix from the macro-transition matrix of the model and transition matrices of the
        /// components. 
        /// </summary>
        private void AssembleGeneratorMatrix()
        {
            int n = this.reachableToProduct.Count;
            int nComponents = this.ComponentStateSpaces.GetLength(0);

            IMatrix<double>[,] blocks = new IMatrix<double>[n, n];

            for (int fromRSSMX = 0; fromRSSMX < n; fromRSSMX++)
            {
                // Calculate the dimensions of the block row corresponding to this macro-state
                long[] fromMSi = this.MacroStateSpaceIndexer.ToMixedIndices(this.reachableToProduct[fromRSSMX]);
                // The block row's height is the product of the component micro-state counts for
                // this macro state. Example: counts 2, 3 and 4 give 24 rows.
                long fromMacroStateCount = fromMSi.Select((smmi, ind) => this.ComponentMacroMappings[ind].MicroStateNumber(smmi)).Aggregate(1L, (acc, curr) => acc * curr);

                for (int toRSSMX = 0; toRSSMX < n; toRSSMX++)
                {
                    // Calculate the dimensions of the current block column corresponding to this macro-state
                    long[] toMSi = this.MacroStateSpaceIndexer.ToMixedIndices(this.reachableToProduct[toRSSMX]);
                    long toMacroStateCount = toMSi.Select((smmi, ind) => this.ComponentMacroMappings[ind].MicroStateNumber(smmi)).Aggregate(1L, (acc, curr) => acc * curr);

                    // Checked once per block, since block assembly is the longest phase.
                    this.CancellationToken.ThrowIfCancellationRequested();

                    // Compute the Kronecker product for each transitions that are part of the matrix element
                    List<IWeightedMatrix<double>> kronecker = new List<IWeightedMatrix<double>>(this.macroTransitionMatrix[fromRSSMX, toRSSMX].Count);

                    // Create space to hold the rate sub-matrices of each component for this macro-state transitions
                    // similar to out-of-boundary multi-level MTBDD way of computing this.
                    IMatrix<double>[] rateComponents = new IMatrix<double>[nComponents];

                    #region --- Common Macro Transitions ---
                    // First, iterate through the component-specific transitions
                    //     Some of the transitions might not be realized together in the
                    //     microscopic domain, therefore we need to find their Kronecker product
                    //     and some of their actual Kronecker products will not contribute to
                    //     the macro-scopic generator matrix generation.
                    //     This is the second part and therefore only include transition that
                    //     are in common macro-transition of the model
                    foreach (int transitionIndex in this.macroTransitionMatrix[fromRSSMX, toRSSMX])
                    {
                        List<IMatrix<double>> components = new List<IMatrix<double>>(nComponents);

                        // Check if this transition is from one macro-state to another
                        bool allCommon = true;

                        // Check if the transition is intra-component or not
                        int intraTComponentIndex = -1;

                        for (int i = 0; i < nComponents; i++)
                        {
                            Dictionary<int, IBlockMatrix<double>> tMatrices = this.matrixRepository[i];

                            if (tMatrices.ContainsKey(transitionIndex))
                            {
                                int fromMS = (int) fromMSi[i];
                                int toMS = (int) toMSi[i];

                                // A component counts as the sole changing component only if its
                                // block is not identity. A second such
                                // component clears the index and ends the scan, sending the
                                // transition down the general Kronecker path.
                                if (!tMatrices[transitionIndex].GetBlock(fromMS, toMS).IsIdentity)
                                {
                                    // Assess whether this is the first
                                    if (intraTComponentIndex == -1)
                                        intraTComponentIndex = i;
                                    else
                                    {
                                        intraTComponentIndex = -1;
                                        break;
                                    }
                                }
                            }
                        }

                        // Exactly one component acts with a non-identity block here, so the rate is
                        // accumulated into that component's rate matrix rather than building a
                        // full Kronecker product per transition. The accumulated matrices are
                        // expanded with identities in the self-loop section.
                        if (intraTComponentIndex != -1)
                        {
                            // This is intra-component transition that will effect only one block in the generator matrix
                            int fromMicroS = (int) fromMSi[intraTComponentIndex];
                            int toMicroS = (int) toMSi[intraTComponentIndex];
                            MacroMicroMapping macroMicroMap = this.ComponentMacroMappings[intraTComponentIndex];

                            // Rate matrices are created lazily, once per component per block, and
                            // shared by every single-component transition of this block.
                            IMatrix<double> rateMatrix = rateComponents[intraTComponentIndex];

                            if (rateMatrix == null)
                            {
                                rateMatrix = this.OutputBufferProvider.GetSparseMatrix<double>(
                                    macroMicroMap.MicroStateNumber(fromMicroS),
                                    macroMicroMap.MicroStateNumber(toMicroS));
                                rateComponents[intraTComponentIndex] = rateMatrix;
                            }

                            var matrix = this.matrixRepository[intraTComponentIndex][transitionIndex].GetBlock(fromMicroS, toMicroS);
                            double rate = this.TransitionRateProvider[transitionIndex];

                            matrix.Accumulate(rateMatrix, rate);

                            // No need to complete the complex process of working with other arms
                            // of forthcoming Kronecker products
                            continue;
                        }

                        // The transition might belong to one or more components and some of their
                        // states might be unreachable in the microscopic space of the model
                        for (int i = 0; i < nComponents; i++)
                        {
                            long fromMSJ = fromMSi[i];
                            long toMSJ = toMSi[i];
                            MacroMicroMapping macroMicroMap = this.ComponentMacroMappings[i];

                            Dictionary<int, IBlockMatrix<double>> tMatrices = this.matrixRepository[i];

                            bool hadMicroStateInclude = false;
                            // A component without this transition can only be left unchanged; if
                            // its macro state differs between source and target, the product is
                            // zero and the transition is dropped for this block.
                            if (!tMatrices.ContainsKey(transitionIndex))
                            {
                                if (fromMSJ == toMSJ)
                                {
                                    // This transition can still be included in a relaxed manner
                                    // by getting a identity of this component and considering
                                    // even if this component is not directly involved in this
                                    // transition and therefore literally evaluates to zero.
                                    hadMicroStateInclude = true;
                                }
                                else
                                {
                                    allCommon = false;
                                    break;
                                }
                            }
                            else
                            {
                                var mtx = tMatrices[transitionIndex].GetBlock((int) fromMSJ, (int) toMSJ);
                                // A zero or missing block makes the whole Kronecker product zero,
                                // so the transition contributes nothing.
                                if (mtx == null || mtx.IsZero)
                                {
                                    allCommon = false;
                                    break;
                                }

                                if (mtx.IsIdentity)
                                    hadMicroStateInclude = true;
                                else
                                    components.Add(mtx);
                            }

                            if (hadMicroStateInclude)
                            {
                                long nComponentMicroSC = macroMicroMap.MicroStateNumber(fromMSJ);

                                // Consecutive identities are merged into one larger identity,
                                // since I(a) ⊗ I(b) = I(a·b); for example, I(2) followed by a
                                // component with 3 micro states becomes I(6).
                                if (components.Count > 0)
                                {
                                    IMatrix<double> except = components[components.Count - 1];
                                    if (except.IsIdentity)
                                    {
                                        // An identity of size 1 leaves a Kronecker product
                                        // unchanged, so it is not added.
                                        if (nComponentMicroSC > 1)
                                        {
                                            components[components.Count - 1] = Matrices.Identity<double>(nComponentMicroSC * except.Rows);
                                        }

                                        // We don't want to add identity twice therefore
                                        // we decided to multiply the last existing identity
                                        // by the new one we would add.
                                        continue;
                                    }
                                }

                                if (nComponentMicroSC > 1)
                                    components.Add(Matrices.Identity<double>(nComponentMicroSC));
                            }
                        }

                        // Only transitions whose every component factor is non-zero reach this
                        // point; each becomes one weighted term of the block's linear combination.
                        if (allCommon)
                        {
                            // At least one of the rate components of this transition is non-zero and
                            // we should calculate the rate components which should be added to the matrix.
                            double rate = this.TransitionRateProvider[transitionIndex];

                            // The rate is not supposed to be changed by different transitions and
                            // therefore LinearCombinationMatrix can be used without loss of information
                            kronecker.Add(Matrices.WithWeight(
                                (IMatrix<double>) Matrices.KroneckerProduct(components), rate));
                        }
                    }
                    #endregion

                    #region --- Self Loops ---
                    // Handle the accumulated intra-component rates, that is they should be added to the
                    // generator matrix for each component independently
                    for (int i = 0; i < nComponents; i++)
                    {
                        IMatrix<double> matrix = rateComponents[i];
                        if (matrix == null || matrix.IsZero)
                            continue;

                        List<IMatrix<double>> components = new List<IMatrix<double>>(3);

                        // Find the Kronecker product of identity matrices of the preceeding
                        // components with matching macro state
                        long kronProdDimBefore = 1; // product(for j = 1..i-1){NumberOfStatesInMacro j}
                        // The identity before the acting matrix spans the micro states of all
                        // preceding components in this macro state; the one after spans the
                        // following components. Example: components with 2, 3 and 4 micro states,
                        // acting on the second, give I(2) ⊗ R ⊗ I(4), a 24 by 24 matrix.
                        for (int k = 0; k < i; k++)
                        {
                            long fromMSK = fromMSi[k];
                            MacroMicroMapping macroMicroMap = this.ComponentMacroMappings[k];

                            kronProdDimBefore *= macroMicroMap.MicroStateNumber(fromMSK);
                        }

                        // Identities of dimension 1 are skipped because they do not change the
                        // product.
                        if (kronProdDimBefore != 1)
                            components.Add(Matrices.Identity<double>(kronProdDimBefore));

                        // Add the i-th component sub-matrix signifying the acting rate
                        components.Add(matrix);

                        // If we still have components left in the model,
                        // we need to add the identity matrices of those left.
                        long kronProdDimAfter = 1; // product(for j = i+1..n) {NumberOfStatesInMacro j}
                        for (int j = i + 1; j < nComponents; j++)
                        {
                            long fromMSJ = fromMSi[j];
                            MacroMicroMapping macroMicroMap = this.ComponentMacroMappings[j];

                            kronProdDimAfter *= macroMicroMap.MicroStateNumber(fromMSJ);
                        }

                        if (kronProdDimAfter != 1)
                            components.Add(Matrices.Identity<double>(kronProdDimAfter));

                        kronecker.Add(Matrices.WithWeight((IMatrix<double>) Matrices.KroneckerProduct(components), 1.0));
                    }
                    #endregion

                    // Additive matrix (or preferably, additive factors of a linear combination matrix) are
                    // obtained hence we can continue constructing the generator matrix.
                    blocks[fromRSSMX, toRSSMX] = Matrices.LinearCombination(fromMacroStateCount, toMacroStateCount, kronecker);
                }
            }

            this.GeneratorMatrix = Matrices.FromBlocks(blocks:blocks);

            this.CancellationToken.ThrowIfCancellationRequested();

            #region --- Diagonal Element Calculation ---
            this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Computing the diagonal blocks...");

            // Compute the diagonal elements of the matrix such that the sum of all columns equals to zero base on the (-1)*v = Q*v relationship
            IVector<double> rightNegative = Vectors.Constant(GeneratorMatrix.Columns, -1.0);
            // The result vector is split by row block lengths so each part lines up with one
            // diagonal block of the matrix.
            IBlockVector<double> diagVector = this.OutputBufferProvider.GetVector<double>(GeneratorMatrix.Columns).Split(this.GeneratorMatrix.RowBlockLengths.ToArray());

            // Multiplying by a vector of -1s gives each row's negated off-diagonal sum. Example: a
            // row with rates 2 and 3 yields -5, so adding -5 on the diagonal makes the row sum to
            // zero. This must run after all blocks are placed and before the diagonal terms are
            // added, or the diagonal would count itself.
            this.GeneratorMatrix.MultiplyFromRight(rightNegative.Split(this.GeneratorMatrix.ColumnBlockLengths.ToArray()), diagVector);

            // The loop runs over block count, not element count: one diagonal block per reachable
            // macro state, each turned into a diagonal matrix term.
            for (int i = 0; i < diagVector.BlockLengths.Count; i++) // Block Count == Matrix Dimension
            {
                ILinearCombinationMatrix<double> diagBlock = (ILinearCombinationMatrix<double>) this.GeneratorMatrix.GetBlock(i, i);
                diagBlock.Terms.Add(Matrices.WithWeight(Matrices.Diagonal(diagVector.GetBlock(i)), 1.0d));
                // Records which term of the linear combination holds the diagonal, so later code
                // can find it; the term was just appended, so it is the last one.
                diagBlock.IndexOfDiagonal = diagBlock.Terms.Count - 1;
            }
            #endregion
        }

        #endregion --- Generator Matrix Assembly ---

        #region --- Algorithm Execution ---

        protected unsafe override void DoExecute()
        {
            // First, find the reachable macro states of the product state space
            this.reachableToProduct = new Dictionary<long, long>();
            // Reachable indices are numbered densely in product order: reachable index k maps to
            // the k-th set bit. Example: bits 0, 2 and 5 set give reachable indices 0, 1 and 2.
            for (int i = 0; i < this.MacroStateSpaceReachability.Length; i++)
            {
                if (this.MacroStateSpaceReachability[i])
                    this.reachableToProduct.Add(this.reachableToProduct.Count, i);
            }

            // The inverse map is needed to turn product indices found from markings back into
            // block positions.
            this.productToReachable = this.reachableToProduct.ToDictionary(kv => kv.Value, kv => kv.Key);

            // Create macro-state transition matrix
            this.macroTransitionMatrix = Matrices.NewGeneralMatrix<HashSet<int>>(
                rowLength: this.reachableToProduct.Count,
                columnLength: this.reachableToProduct.Count);

            for (int i = 0; i < macroTransitionMatrix.Rows; i++)
            {
                for (int j = 0; j < macroTransitionMatrix.Columns; j++)
                {
                    // Every cell gets its own empty set so later code can add to it without null
                    // checks.
                    this.macroTransitionMatrix[i, j] = new HashSet<int>();
                }
            }

            this.CancellationToken.ThrowIfCancellationRequested();

            this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Constructing the ({0:N0} X {0:N0}) macro transition matrix...",
                this.macroTransitionMatrix.Rows);

            // Must run after both index maps are built, since it converts product indices to
            // reachable ones.
            ConstructMacroTransitionMatrix();

            // Create repository for the transition matrices of the components that it creates while traversing the
            // state space of the model. The matrices are not created as full matrices beforehand because vast
            // majority of cells of those would be empty which would lead to out-of-memory, we primarily aimed to
            // avoid by taking the (block-)Kronecker approach to generating the generator matrix of a model.
            int nComponents = this.ComponentStateSpaces.GetLength(0);
            this.matrixRepository = new Dictionary<int, IBlockMatrix<double>>[nComponents];

            for (int i = 0; i < nComponents; i++)
            {
                // Capacity is sized for the largest possible number of transitions, so the
                // dictionary does not need to grow.
                matrixRepository[i] = new Dictionary<int, IBlockMatrix<double>>(this.TransitionRateProvider.NumberOfTransitions);
            }

            this.CancellationToken.ThrowIfCancellationRequested();

            this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Constructing transition matrices...");

            // The assembly step needs both the macro transition matrix and these component
            // matrices, so both must be built first.
            this.ConstructTransitionMatrices();

            this.CancellationToken.ThrowIfCancellationRequested();

            this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "Assembling the generator matrix...");

            this.AssembleGeneratorMatrix();

            this.ProgressReporter.ReportMessage(ReportMessageLevel.Debug, "The ({0:N0} X {1:N0}) generator matrix assembled with block lengths: [{2}]",
                this.GeneratorMatrix.Rows, this.GeneratorMatrix.Columns,
                string.Join("|", this.GeneratorMatrix.ColumnBlockLengths.Select(bl => bl.ToString())));
        }

        #endregion --- Algorithm Execution ---
    }
}
