/*
 * Allocates only double variables, and each requested variable must be a sensitivity parameter of
 * the net.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZetaModelChecker.TemporalLogics.Arithmetic.Transformers.Compiler;

namespace WELSATRO.Analysis.PetriNet.Rewards
{
    public class PetriNetVariableAllocator : IVariableAllocator
    {
        private readonly PetriNetBase.PetriNet net;

        public PetriNetVariableAllocator(PetriNetBase.PetriNet net)
        {
            this.net = net;
        }

        public void AllocateVariables(HashSet<string> variables, out string[] allocatedIntegerVariables,
            out string[] allocatedDoubleVariables)
        {
            HashSet<string> petriNetVariables =
                new HashSet<string>(net.SensitivityNetParameterCollection.Select(p => p.Name));
            HashSet<string> unknownVariables = new HashSet<string>(variables);
            // Whatever remains after the known parameters are removed is unknown, and it is
            // rejected in a message listing the names separated by ';'.
            unknownVariables.RemoveWhere(v => petriNetVariables.Contains(v));
            if (unknownVariables.Count > 0)
            {
                throw new InvalidOperationException("Unknown Petri net variables: " + string.Join(";", unknownVariables));
            }
            
            allocatedIntegerVariables = new string[0];
            // Sorting gives a fixed order of double variables that does not depend on the set's
            // enumeration order.
            List<string> all = new List<string>(variables);
            all.Sort();
            allocatedDoubleVariables = all.ToArray();
        }
    }
}
