/*
 * Groups each component's states into macro states by comparing their reachability in a product
 * state space. Each model state is projected onto every component to set one bit of an array
 * indexed by a mixed-radix combination of component state indices. Components are then processed
 * in order: a ProductBitArray view places component i at the most significant position, the view
 * is cut into one chunk per micro state of component i, and a BinaryGroupingTree assigns each
 * chunk a macro state index. Mappings built for earlier components shape the views of later ones,
 * and the final outputs index the macro-state product and its reachability.
 */
using WELSATRO.Analysis.Common.Algorithm;
using WELSATRO.Analysis.Common.Algorithm.Metadata;
using WELSATRO.Analysis.PetriNet.StateSpace;
using System;
using System.Collections;
using System.Linq;
using System.Threading;

namespace WELSATRO.Analysis.PetriNet.MacroStates
{
    public class MacroStateSearchAlgorithm : AbstractAlgorithm
    {
        [InputAttribute]
        public StateSpaceGraph ModelStateSpace { get; set; }
        [InputAttribute]
        public StateSpaceGraph[] ComponentStateSpaces { get; set; }

        [OutputAttribute]
        public MacroMicroMapping[] ComponentMacroMappings { get; set; }

        [OutputAttribute]
        public MixedRadixIndexer MacroStateSpaceIndexer { get; set; }
        [OutputAttribute]
        public ProductBitArray MacroStateSpaceReachability { get; set; }

        /// <summary>
        /// Sets each model state's bit at its product index, e.g. with component state counts 3 and
        /// 4, a state projecting to component states 2 and 1 sets bit 2*4+1 = 9.
        /// </summary>
        private void FillInReachability(BitArray array, MixedRadixIndexer indexer)
        {
            foreach (var macroState in ModelStateSpace.StatesByHash.Values)
            {
                var indices = new long[ComponentStateSpaces.GetLength(0)];
                for (int i = 0; i < indices.GetLength(0); i++)
                {
                    // Keeps only the model state's entries at the component's place ids; their
                    // hash then finds the component state and its index.
                    var subPlaceIds =
                        ArrayUtils.ProjectElements
                            (macroState.State, ComponentStateSpaces[i].PlaceIds, new int[ComponentStateSpaces[i].PlaceIds.GetLength(0)]);
                    indices[i] = ComponentStateSpaces[i].StatesByHash[ArrayUtils.CreateHash(subPlaceIds)].Index;
                }
                var productStateIndex = indexer.ToProductIndex(indices);
                array[(int)productStateIndex] = true;
            }
        }

        protected override void DoExecute()
        {
            ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Filling in product state space reachability...");
            var numberOfComponents = ComponentStateSpaces.GetLength(0);
            var productIndexer = 
                new MixedRadixIndexer(ComponentStateSpaces.Select(css => css.NumberOfStates).ToArray());
            // The product of all component state counts must fit in an int, since BitArray is
            // indexed by int.
            var productReachability = new BitArray((int)productIndexer.ProductIndexCount, false);
            FillInReachability(productReachability, productIndexer);
            ComponentMacroMappings = new MacroMicroMapping[numberOfComponents];
            for (int i = 0; i < ComponentStateSpaces.GetLength(0); i++)
            {
                ComponentMacroMappings[i] = new MacroMicroMapping(ComponentStateSpaces[i].NumberOfStates);
            }

            for (int i = 0; i < numberOfComponents; i++)
            {
                CancellationToken.ThrowIfCancellationRequested();
                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Searching for macro states in component {0}...", i + 1);
                // Bases are the current macro state counts shifted by i, matching ProductBitArray,
                // which reads component i from the first position.
                var indexer = 
                    new MixedRadixIndexer
                        (ArrayUtils.ShiftToLeft(ComponentMacroMappings.Select(cmm => cmm.MacroStateNumber).ToArray(), i));
                var indexedProductArray = new ProductBitArray(productReachability, productIndexer, ComponentMacroMappings, i, indexer);
                var componentIterator = ComponentStateSpaces[i].NumberOfStates;
                // Because component i is most significant, consecutive blocks of this length each
                // cover one micro state ci against all combinations of the other components.
                var iteratorStep = indexer.ProductIndexCount / componentIterator;
                var grouping = new BinaryGroupingTree();
                for (long ci = 0; ci < componentIterator; ci++)
                {
                    var chunk = new ProductBitArrayChunk(indexedProductArray, (int)(ci * iteratorStep), (int)iteratorStep);
                    var m = grouping.CalculateMacroStateIndex(chunk);
                    // The index returned for a chunk becomes the macro state of micro state ci.
                    ComponentMacroMappings[i].AddMapping(m, ci);
                }
                ProgressReporter.ReportMessage(ReportMessageLevel.Info, "Found {0} macro states.", 
                    ComponentMacroMappings[i].MacroStateNumber);
            }

            // Unshifted macro state counts, and shift 0 keeps the components in their original
            // order for the final view.
            MacroStateSpaceIndexer = new MixedRadixIndexer(ComponentMacroMappings.Select(cmm => cmm.MacroStateNumber).ToArray());
            MacroStateSpaceReachability = 
                new ProductBitArray(productReachability, productIndexer, 
                    ComponentMacroMappings, 0, MacroStateSpaceIndexer);
        }
    }
}
