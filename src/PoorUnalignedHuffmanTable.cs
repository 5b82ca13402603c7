/// <summary>A Huffman code and its bit length.</summary>
internal struct PoorUnalignedHuffmanTable
{
    /// <summary>
    /// As a struct, a default instance has code and bits both zero.
    /// </summary>
    internal int code;
    internal int bits;
}
