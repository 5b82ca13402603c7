/// <summary>A node in a <c>int</c> valued binary Huffman-like tree.</summary>
internal sealed class PoorHuffmanTreeNode
{
    internal bool isLeaf;
    /// <summary>
    /// Stored as ushort, so values range from 0 to 65535.
    /// </summary>
    internal ushort value;
    internal PoorHuffmanTreeNode left;
    internal PoorHuffmanTreeNode right;
}
