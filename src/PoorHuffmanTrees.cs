/// <summary>Contains the literal/length and the distance decoding trees.</summary>
internal sealed class PoorHuffmanTrees
{
    /// <summary>
    /// Both tree roots are null until assigned.
    /// </summary>
    internal PoorHuffmanTreeNode literalTree;
    internal PoorHuffmanTreeNode distanceTree;
}
