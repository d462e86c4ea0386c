/*
 * Loads a Petri net from models/<model>.pnml under the working directory and builds a partition of
 * it. Callers read both through the IModelProvider getters. The partition comes from the optional
 * models/<model>.pt file. A missing file or a blank first line gives a coarse partition. A first
 * line of #k, in any letter case, makes the second line a count for a k-partition. Otherwise each
 * line is one block of semicolon-separated entries.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using PetriNetBase;

namespace WELSATRO.Analysis.PetriNet.Pnml
{
    public class GeneralModelProvider : IModelProvider
    {
        private readonly PetriNetBase.PetriNet petriNet;
        /// <summary>
        /// Set once by ProcessPartitions during construction; each inner array is one block.
        /// </summary>
        private string[][] partitions;

        /// <summary>
        /// Paths are relative to the working directory: models/&lt;model&gt;.pnml is required and
        /// models/&lt;model&gt;.pt is optional.
        /// </summary>
        public GeneralModelProvider(string model)
        {
            var pnmlFilePath = Path.Combine("models", model + ".pnml");
            var partitionsFilePath = Path.Combine("models", model + ".pt");

            petriNet = new PetriNetBase.PetriNet();
            // The net must be filled before ProcessPartitions runs, because the coarse and
            // k-partition helpers build their blocks from it.
            PetriNetHelper.ReadEPNMLFromFile(pnmlFilePath, ref petriNet);

            ProcessPartitions(File.Exists(partitionsFilePath) ? File.ReadAllLines(partitionsFilePath) : new string[0]);
        }

        private void ProcessPartitions(string[] lines)
        {
            // A missing .pt file arrives here as an empty array, so it falls back to the coarse
            // partition just as an empty file does.
            if (lines.GetLength(0) == 0 || string.IsNullOrWhiteSpace(lines[0]))
            {
                partitions = PetriNetHelper.AssembleCoarsePartition(petriNet);
                return;
            }

            if (lines[0].ToLower() == "#k")
            {
                // The count must be on the second line, e.g. '#k' then '3'. A file holding only
                // '#k' fails on lines[1], and text that cannot be parsed makes int.Parse throw.
                partitions = PetriNetHelper.AssembleKPartition(petriNet, int.Parse(lines[1], NumberStyles.Any));
                return;
            }

            // Each line becomes one block, e.g. 'p1;p2;p3' gives {p1, p2, p3}. A blank line after
            // the first gives a block holding one empty string.
            partitions = lines.Select(l => l.Split(';')).ToArray();
        }

        public PetriNetBase.PetriNet GetPetriNet()
        {
            return petriNet;
        }

        public string[][] GetPartitions()
        {
            return partitions;
        }
    }
}
