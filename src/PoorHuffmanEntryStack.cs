using System;

/// <summary>Simple CLR (= stack/heap usable) <c>int</c> stack.</summary>
internal sealed class PoorHuffmanEntryStack
{
    int[] values;
    int valuesCount;

    /// <summary>Number of currently stored values on the stack.</summary>
    public int Count
    {
        get { return this.valuesCount; }
    }

    /// <summary>Peeks the stack at <c>index</c>, last element: <c>this[Count -1]</c>.</summary>
    public int this[int index]
    {
        get { return this.values[index]; }
    }

    public PoorHuffmanEntryStack()
    {
        /* begin with 16 entries */
        this.values = new int[16];
    }

    /// <summary>
    /// When full, capacity doubles (16, 32, 64…). Returns the slot index of the new value, which
    /// equals Count before the push.
    /// </summary>
    public int Push(int value)
    {
        if (this.valuesCount == this.values.Length)
        {
            int[] old = this.values;
            this.values = new int[this.valuesCount * 2];
            Array.Copy(old, 0, this.values, 0, this.valuesCount);
        }

        this.values[this.valuesCount] = value;
        return this.valuesCount++;
    }

    /// <summary>
    /// Returns a copy holding only the Count stored values, bottom of the stack first.
    /// </summary>
    public int[] ToArray()
    {
        int[] ret = new int[this.valuesCount];
        Array.Copy(this.values, 0, ret, 0, this.valuesCount);
        return ret;
    }
}
