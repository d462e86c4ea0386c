/*
 * Gives each distinct bit pattern a dense index in order of first appearance, using a binary trie
 * kept between calls: a set bit steps to the right child, a clear bit to the left, and missing
 * children are created on the way.
 */
namespace WELSATRO.Analysis.PetriNet.MacroStates
{
    public class BinaryGroupingTree
    {
        private readonly TreeNode rootNode = new TreeNode();

        private long stateCounter;

        public long CalculateMacroStateIndex(ProductBitArrayChunk bitArray)
        {
            var length = bitArray.Length;
            var node = rootNode;

            for (var i = 0; i < length; i++)
            {
                if (bitArray[i])
                {
                    if (node.RightNode == null)
                    {
                        node.RightNode = new TreeNode();
                    }

                    node = node.RightNode;
                }
                else
                {
                    if (node.LeftNode == null)
                    {
                        node.LeftNode = new TreeNode();
                    }

                    node = node.LeftNode;
                }
            }

            // -1 marks a node no pattern has ended at yet; e.g. patterns 10, 01, 10 get indices 0,
            // 1, 0.
            if (node.MacroStateIndex == -1)
            {
                node.MacroStateIndex = stateCounter++;
            }

            return node.MacroStateIndex;
        }

        class TreeNode
        {
            public TreeNode()
            {
                MacroStateIndex = -1;
            }

            public TreeNode LeftNode { get; set; }
            public TreeNode RightNode { get; set; }
            public long MacroStateIndex { get; set; }
        }

    }
}
