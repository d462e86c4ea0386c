/*
 * Binds marking-expression variables to places and, for a given state, reads their token counts as
 * integer parameters. AllocateVariables must run first: it scans the components in order and
 * records which places have names in the requested set. UpdateParameter then reads those places'
 * markings in the same order. Position k of its output therefore matches the k-th allocated
 * integer variable.
 */
using WELSATRO.Analysis.Common.PetriNet;
using WELSATRO.Analysis.PetriNet.SymbolicStateSpace;
using System;
using System.Collections.Generic;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers.Compiler;

namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public class MarkingExpressionManager : IVariableAllocator, IMarkingExpressionParameterUpdater
    {
        private readonly ILocalMarking[] levels;
        private readonly IReadOnlyList<IPlace> places;

        /// <summary>
        /// Ascending indices of the components holding at least one requested place;
        /// placesToSearch[i] lists the requested places of levelsToSearch[i].
        /// </summary>
        private int[] levelsToSearch;
        private int[][] placesToSearch;

        private int[] currentParameterValues;
        private bool initialized = false;

        public MarkingExpressionManager(ILocalMarking[] levels, IReadOnlyList<IPlace> places)
        {
            this.levels = levels;
            this.places = places;
        }

        public void AllocateVariables(HashSet<string> variables, out string[] allocatedIntegerVariables, out string[] allocatedDoubleVariables)
        {
            // No double variables are allocated here.
            allocatedDoubleVariables = new string[0];

            List<string> usedVariables = new List<string>();
            List<int> usedLevels = new List<int>();
            Dictionary<int, List<int>> usedPlacesInLevel = new Dictionary<int, List<int>>();
            // Example: component 0 with places 0 and 1, component 1 with place 2, and requested
            // names of places 1 and 2 give levelsToSearch [0, 1], placesToSearch [[1], [2]], and
            // allocated variables in that order.
            for (int i = 0; i < levels.GetLength(0); i++)
            {
                bool hasSomePlace = false;
                foreach (int p in levels[i].Places)
                {
                    string name = places[p].Name;
                    if (variables.Contains(name))
                    {
                        hasSomePlace = true;
                        if (!usedPlacesInLevel.ContainsKey(i))
                        {
                            usedPlacesInLevel.Add(i, new List<int>());
                        }
                        usedPlacesInLevel[i].Add(p);
                        usedVariables.Add(name);
                    }
                }
                if (hasSomePlace)
                {
                    usedLevels.Add(i);
                }
            }
            
            levelsToSearch = usedLevels.ToArray();

            placesToSearch = new int[usedLevels.Count][];
            for (int i = 0; i < usedLevels.Count; i++)
            {
                placesToSearch[i] = usedPlacesInLevel[usedLevels[i]].ToArray();
            }
            
            allocatedIntegerVariables = usedVariables.ToArray();
            
            currentParameterValues = new int[variables.Count];

            initialized = true;
        }

        public void UpdateParameter(IReadOnlyList<int> currentStateConfiguration, out int[] newIntegerParameters, out double[] newDoubleParameters)
        {
            if (!initialized)
            {
                throw new InvalidOperationException("Variables not allocated");
            }
            newDoubleParameters = null;
            
            int k = 0;
            for (int i = 0; i < levelsToSearch.GetLength(0); i++)
            {
                int level = levelsToSearch[i];
                foreach (int p in placesToSearch[i])
                {
                    // currentStateConfiguration gives each component's local state index.
                    currentParameterValues[k] = levels[level].GetMarking(currentStateConfiguration[level], p);
                    k++;
                }
            }
            
            // The same array is returned on every call and overwritten by the next one, so a
            // caller must copy any values it wants to keep.
            newIntegerParameters = currentParameterValues;
        }
    }
}
