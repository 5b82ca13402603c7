/*
 * Supplies the Huffman pieces of a deflate codec. These are canonical code assignment from code
 * lengths, decoding trees built from those codes, the fixed literal/length and distance codes, and
 * symbol plus extra-bit mapping for match lengths and distances. It also run-length encodes code
 * lengths and derives length-limited code lengths from frequencies with package-merge. Lengths
 * from CreateCodeLengths can be given to ReadTable to get canonical codes, and those codes to
 * CreateTables to get decoding trees. The static constructor fills the fixed code arrays and
 * builds FixedTables from them once.
 */
using System;

internal sealed class DeflateHuffman
{
    /// <summary>
    /// Static field initializers run before this body, so the fixed arrays already exist here.
    /// Codes are written directly rather than through NormalizeTable: symbol 0 gets the 8-bit code
    /// 48, symbol 144 the 9-bit code 400, and symbol 256 the 7-bit code 0.
    /// </summary>
    static DeflateHuffman()
    {
        for (int i = 0; i <= 143; i++)
        {
            fixedLiteralCodes[i].code = 48 + i;
            fixedLiteralCodes[i].bits = 8;
        }
        for (int x = 144; x <= 255; x++)
        {
            fixedLiteralCodes[x].code = 400 + x - 144;
            fixedLiteralCodes[x].bits = 9;
        }
        for (int x = 256; x <= 279; x++)
        {
            fixedLiteralCodes[x].code = x - 256;
            fixedLiteralCodes[x].bits = 7;
        }
        for (int x = 280; x <= 287; x++)
        {
            fixedLiteralCodes[x].code = 192 + x - 280;
            fixedLiteralCodes[x].bits = 8;
        }
        for (int x = 0; x <= 31; x++)
        {
            fixedDistanceCodes[x].code = x;
            fixedDistanceCodes[x].bits = 5;
        }
        FixedTables = CreateTables(fixedLiteralCodes, fixedDistanceCodes);
    }



    /// <summary>
    /// Weighted sum of lengths times counts, e.g. lengths {2,3} with counts {5,1} give 13.
    /// lengthCounts must be at least as long as codeLengths, or indexing throws.
    /// </summary>
    internal static int Dot(int[] codeLengths, int[] lengthCounts)
    {
        int sum = 0;
        for (int i = 0; i < codeLengths.Length; i++)
            sum += codeLengths[i] * lengthCounts[i];
        return sum;
    }



    /** Bit count of the given symbol counts when coded with the fixed codes. */
    internal static int FixedBitCount(int[] literalCounts, int[] distanceCounts)
    {
        // Literal counts beyond 288 entries or distance counts beyond 32 run past the fixed arrays
        // and throw.
        int sum = 0;
        for (int i = 0; i < literalCounts.Length; i++)
            sum += literalCounts[i] * fixedLiteralCodes[i].bits;
        for (int i = 0; i < distanceCounts.Length; i++)
            sum += distanceCounts[i] * fixedDistanceCodes[i].bits;
        return sum;
    }



    /// <summary>
    /// Copies the lengths into a table and gives each nonzero length its canonical code;
    /// zero-length symbols keep code 0.
    /// </summary>
    internal static PoorUnalignedHuffmanTable[] ReadTable(int[] literalCodes)
    {
        PoorUnalignedHuffmanTable[] table = new PoorUnalignedHuffmanTable[literalCodes.Length];

        for (int i = 0; i < literalCodes.Length; i++)
            table[i].bits = literalCodes[i];
        NormalizeTable(table);
        return table;
    }



    /// <summary>
    /// Assigns canonical Huffman codes in place: shorter codes sort first, and within one length
    /// codes rise with symbol index. An empty table throws at table[0].
    /// </summary>
    internal static void NormalizeTable(PoorUnalignedHuffmanTable[] table)
    {
        /* find max code length */
        int maxBits = table[0].bits;
        for (int i = 1; i < table.Length; i++)
            if (table[i].bits > maxBits)
                maxBits = table[i].bits;

        // Histogram of code lengths, indexed by bit count.
        int[] count = new int[maxBits + 1];
        for (int i = 0; i < table.Length; i++)
            count[table[i].bits]++;

        int[] nextTable = new int[maxBits + 1];
        {
            int code = 0;
            // Zeroing the count of unused symbols keeps them from shifting the first code of
            // length 1.
            count[0] = 0;
            for (int bits = 1; bits <= maxBits; bits++)
            {
                // Worked case for lengths {2,1,3,3}: nextTable[1]=0, nextTable[2]=2,
                // nextTable[3]=6, giving codes 10, 0, 110 and 111.
                code += count[bits - 1];
                code <<= 1;
                nextTable[bits] = code;
            }
        }

        for (int n = 0; n < table.Length; n++)
        {
            int len = table[n].bits;
            if (len == 0)
                continue;
            // Post-increment hands consecutive codes to symbols of equal length in index order.
            table[n].code = nextTable[len]++;
        }
    }



    internal static PoorHuffmanTrees CreateTables(PoorUnalignedHuffmanTable[] literalCodes, PoorUnalignedHuffmanTable[] distanceCodes)
    {
        return new PoorHuffmanTrees() { literalTree = InternalCreateTable(literalCodes), distanceTree = InternalCreateTable(distanceCodes) };
    }

    /// <summary>
    /// Keeps only symbols with a positive length, storing each symbol index as the value a leaf
    /// will return, then splits them from the root.
    /// </summary>
    internal static PoorHuffmanTreeNode InternalCreateTable(PoorUnalignedHuffmanTable[] codeLengths)
    {

        /* Builds the tree */
        PoorHuffmanEntryPriv[] entries = new PoorHuffmanEntryPriv[codeLengths.Length];
        int actualEntries = 0;

        for (int i = 0; i < codeLengths.Length; i++)
        {
            PoorHuffmanEntryPriv entry = default;
            if (codeLengths[i].bits <= 0)
                continue;
            entry.origCode = codeLengths[i];
            entry.literal = (ushort)i;
            entries[actualEntries++] = entry;
        }

        return InternalCreateTable(entries, actualEntries, 0, 0);
    }



    /// <summary>
    /// Each call holds the entries sharing the first bits bits of their code with code. An entry
    /// whose whole code equals that prefix makes this node a leaf; the others are split by their
    /// next bit into the 0 (left) and 1 (right) subtrees.
    /// </summary>
    static PoorHuffmanTreeNode InternalCreateTable(PoorHuffmanEntryPriv[] entries, int entriesCount, int code, int bits)
    {
        PoorHuffmanEntryPriv[] zeroEntries = new PoorHuffmanEntryPriv[entriesCount];
        PoorHuffmanEntryPriv[] oneEntries = new PoorHuffmanEntryPriv[entriesCount];
        PoorHuffmanTreeNode tree = new PoorHuffmanTreeNode();
        tree.isLeaf = false;
        int oneCount = 0, zeroCount = 0;

        for (int i = 0; i < entriesCount; i++)
        {
            PoorHuffmanEntryPriv entry = entries[i];
            // Reading the bit at position bits-1 counted from the top, e.g. a 3-bit code 110 at
            // depth 1 shifts by 1 and gives 1.
            if (entry.origCode.bits == bits && entry.origCode.code == code)
            {
                tree.isLeaf = true;
                tree.value = entry.literal;
                continue;
            }

            /* next bit of the code, read from the most significant side */
            if (((entry.origCode.code >> (entry.origCode.bits - bits - 1)) & 1) != 0)
                oneEntries[oneCount++] = entry;
            else
                zeroEntries[zeroCount++] = entry;
        }

        // Once a leaf is found the remaining entries are dropped, and a child is only created when
        // some entry goes that way, so an empty input yields a non-leaf root with no children.
        if (!tree.isLeaf)
        {
            if (zeroCount > 0)
                tree.left = InternalCreateTable(zeroEntries, zeroCount, code << 1, bits + 1);
            if (oneCount > 0)
                tree.right = InternalCreateTable(oneEntries, oneCount, code << 1 | 1, bits + 1);
        }

        return tree;
    }



    /// <summary>
    /// Valid for symbols 257..285; symbol 265 gives base 11 with 1 extra bit.
    /// </summary>
    internal static void GetLengthBase(int symbol, out int length, out int extraBits)
    {
        length = lengthCodes[symbol - 257];
        extraBits = lengthAdditionTable[symbol - 257];
    }

    internal static void GetLengthSymbol(int length, out int symbol, out int extraValue, out int extraBits)
    {
        // A miss returns the complement of the insertion point, and subtracting one selects the
        // largest base not above length. Length 12 lands on base 11 at index 8, giving symbol 265
        // with extra value 1 in 1 bit. Length 258 matches exactly and gives symbol 285. Lengths
        // below 3 yield index -1 and throw.
        int index = Array.BinarySearch<int>(lengthCodes, length);
        if (index < 0)
            index = ~index - 1;
        symbol = index + 257;
        extraValue = length - lengthCodes[index];
        extraBits = lengthAdditionTable[index];
    }

    internal static void GetDistanceSymbol(int distance, out int symbol, out int extraValue, out int extraBits)
    {
        // Same search as for lengths: distance 6 falls on base 5 at index 4, giving symbol 4 with
        // extra value 1 in 1 bit.
        int index = Array.BinarySearch<int>(distanceCodes, distance);
        if (index < 0)
            index = ~index - 1;
        symbol = index;
        extraValue = distance - distanceCodes[index];
        extraBits = distanceAdditionTable[index];
    }



    internal static int[] CreateCodeLengths(int[] frequencies, int maxBits)
    {
        return PackageMerge.CreateCodeLengths(frequencies, maxBits);
    }

    /// <summary>
    /// Fifteen bits is the deflate limit for literal/length and distance codes.
    /// </summary>
    internal static int[] CreateCodeLengths(int[] frequencies)
    {
        return PackageMerge.CreateCodeLengths(frequencies, 15);
    }



    /// <summary>
    /// Extra bits after code-length symbols: 16 repeats the previous length 3..6 times, 17 writes
    /// 3..10 zeros, and 18 writes 11..138 zeros.
    /// </summary>
    internal static int CodeLengthExtraBits(int symbol)
    {
        switch (symbol)
        {
            case 16:
                return 2;
            case 17:
                return 3;
            case 18:
                return 7;
            default:
                return 0;
        }
    }



    /// Run-length encodes code lengths into code-length symbols (16, 17, 18 followed by their repeat value).
    internal static int[] EncodeCodeLengths(int[] codeLengths, int offset, int count)
    {
        // The result puts symbols and repeat values in one array, so a reader must use
        // CodeLengthExtraBits to tell a repeat value after 16, 17 or 18 from a length symbol.
        PoorHuffmanEntryStack symbols = new PoorHuffmanEntryStack();
        int i = 0;
        while (i < count)
        {
            if (codeLengths[offset + i] == 0)
            {
                /* count how much zero lengths we have */
                int zeroes = 0;
                do
                {
                    zeroes++;
                }
                while (i + zeroes < count && zeroes < 138 && codeLengths[offset + i + zeroes] == 0);

                // Runs of one or two zeros are cheaper as plain zero symbols; a run of 12 becomes
                // 18 followed by 1.
                if (zeroes < 3)
                {
                    if (zeroes >= 1)
                        symbols.Push(0);
                    if (zeroes >= 2)
                        symbols.Push(0);
                }
                else if (zeroes < 11)
                {
                    symbols.Push(17);
                    symbols.Push(zeroes - 3);
                }
                else
                {
                    symbols.Push(18);
                    symbols.Push(zeroes - 11);
                }

                i += zeroes;
            }
            else
            {
                // The first nonzero length is always written literally, since symbol 16 only
                // repeats a length already emitted.
                int length = codeLengths[offset + i++];
                symbols.Push(length);

                /* count how much is repeated */
                int repeat = 0;
                // At most six repeats are counted, which is the most one 16 can cover; e.g. five
                // 5s become 5, 16, 1.
                while (i + repeat < count && repeat < 6 && codeLengths[offset + i + repeat] == length)
                    repeat++;

                // With fewer than three repeats nothing is consumed, and the next loop writes them
                // one by one.
                if (repeat >= 3)
                {
                    symbols.Push(16);
                    symbols.Push(repeat - 3);
                    i += repeat;
                }
            }
        }
        return symbols.ToArray();
    }

    /// Code-length symbol huffman codes by the deflate standard.
    internal static readonly int[] codeLengthsAlphabetCodes = {
        // HCLEN words are ordered accordingly
        16, 17, 18, 0, 8, 7, 9, 6, 10, 5,
        11, 4, 12, 3, 13, 2, 14, 1, 15
    };

    /// Base lengths for the length symbols <c>257..285</c>.
    internal static readonly int[] lengthCodes = {
        3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15,
        17, 19, 23, 27, 31, 35, 43, 51, 59,
        67, 83, 99, 115, 131, 163, 195, 227, 258
    };

    /// Extra bits for the length symbols <c>257..285</c>.
    internal static readonly int[] lengthAdditionTable = {
        0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2,
        2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0
    };

    /// <summary>
    /// Base distances for distance symbols 0..29, used with distanceAdditionTable.
    /// </summary>
    internal static readonly int[] distanceCodes = {
        1, 2, 3, 4, 5, 7, 9, 13, 17, 25,
        33, 49, 65, 97, 129, 193, 257, 385, 513,
        769, 1025, 1537, 2049, 3073, 4097, 6145,
        8193, 12289, 16385, 24577
    };

    /// <summary>
    /// Extra bits per distance symbol; symbol 29 has base 24577 and 13 extra bits, reaching 32768.
    /// </summary>
    internal static readonly int[] distanceAdditionTable = {
        0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4,
        5, 5, 6, 6, 7, 7, 8, 8, 9, 9,
        10, 10, 11, 11, 12, 12, 13, 13
    };


    /// The fixed literal/length codes.
    internal static PoorUnalignedHuffmanTable[] fixedLiteralCodes = new PoorUnalignedHuffmanTable[288];

    /// The fixed distance codes.
    internal static PoorUnalignedHuffmanTable[] fixedDistanceCodes = new PoorUnalignedHuffmanTable[32];

    /// Decoding trees of the fixed codes.
    internal static PoorHuffmanTrees FixedTables;

    /// Length-limited code lengths from symbol frequencies (package-merge).
    private sealed class PackageMerge
    {
        /// <summary>
        /// Sorts frequencies ascending while carrying the symbol indices along, drops zero
        /// frequencies, computes lengths for the rest and scatters them back. Unused symbols get
        /// length 0, and a single used symbol gets length 1.
        /// </summary>
        internal static int[] CreateCodeLengths(int[] frequencies, int maxBits)
        {
            int[] symbols = new int[frequencies.Length];
            int[] sorted = new int[frequencies.Length];
            for (int i = 0; i < symbols.Length; i++)
                symbols[i] = i;
            Array.Copy(frequencies, sorted, frequencies.Length);
            // Sorting the keys moves the symbols array in step, so symbols[k] names the symbol
            // with the k-th smallest frequency.
            Array.Sort<int, int>(sorted, symbols);

            /* skip unused symbols */
            int first = 0;
            while (first < sorted.Length && sorted[first] == 0)
                first++;

            int[] used = new int[sorted.Length - first];
            Array.Copy(sorted, first, used, 0, used.Length);

            int[] lengths;
            if (used.Length == 0)
                lengths = new int[0];
            else if (used.Length == 1)
                lengths = new int[] { 1 };
            else
                lengths = Merge(used, maxBits);

            int[] result = new int[frequencies.Length];
            // Offsetting by first maps each computed length back past the skipped zero-frequency
            // symbols.
            for (int i = 0; i < lengths.Length; i++)
                result[symbols[i + first]] = lengths[i];
            return result;
        }

        /// <summary>
        /// Package-merge: each level merges the leaves with packages made by pairing adjacent items
        /// of the level below. Walking back down then counts how often each leaf is chosen, which
        /// becomes its code length. With leaves {1,1,2} and maxBits 2, the rows are [1,1,2] and
        /// [1,1,2,2]. The top takes four items (three leaves and the package 2), so level 0 takes
        /// two (the two 1s), giving lengths 2, 2, 1.
        /// </summary>
        private static int[] Merge(int[] leaves, int maxBits)
        {
            int count = leaves.Length;
            int[][] levels = new int[maxBits][];
            levels[0] = leaves;

            // An odd item left over has no partner and is left out of the packages.
            int[] packages = new int[leaves.Length / 2];
            for (int i = 0; i < packages.Length; i++)
                packages[i] = leaves[i * 2] + leaves[i * 2 + 1];

            for (int level = 1; level < maxBits; level++)
            {
                int[] merged = MergeSorted(packages, leaves);
                levels[level] = merged;
                packages = new int[merged.Length / 2];
                for (int i = 0; i < packages.Length; i++)
                    packages[i] = merged[i * 2] + merged[i * 2 + 1];
            }

            int[] lengths = new int[count];
            // The top level selects 2(n-1) items, which is what a full code of n leaves needs.
            int active = count - 1;
            for (int level = maxBits - 1; level >= 0; level--)
            {
                int[] row = levels[level];
                int packagesUsed = 0;
                int leaf = 0;
                for (int i = 0; i < active * 2; i++)
                {
                    // Leaves sit before equal packages in each row and are matched in ascending
                    // order; any other item counts as a package.
                    if (leaf < leaves.Length && leaves[leaf] == row[i])
                    {
                        lengths[leaf]++;
                        leaf++;
                    }
                    else
                    {
                        packagesUsed++;
                    }
                }
                // Each chosen package stands for two items of the row below, so the next level
                // takes twice this many.
                active = packagesUsed;
            }
            return lengths;
        }

        private static int[] MergeSorted(int[] packages, int[] leaves)
        {
            int[] merged = new int[packages.Length + leaves.Length];
            int p = 0, l = 0, m = 0;
            while (p < packages.Length && l < leaves.Length)
            {
                // On a tie the leaf is placed first, which the leaf matching in Merge depends on.
                if (packages[p] < leaves[l])
                    merged[m++] = packages[p++];
                else
                    merged[m++] = leaves[l++];
            }
            while (p < packages.Length)
                merged[m++] = packages[p++];
            while (l < leaves.Length)
                merged[m++] = leaves[l++];
            return merged;
        }
    }

    /// <summary>
    /// Pairs a code with its symbol index while the decoding tree is built.
    /// </summary>
    private struct PoorHuffmanEntryPriv
    {
        internal PoorUnalignedHuffmanTable origCode;
        internal ushort literal;
    }
}
