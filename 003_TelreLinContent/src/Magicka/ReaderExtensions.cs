using TelreLin.Content.Xnb;
using System;
using System.IO;

namespace TelreLin.Content.Magicka;

internal static class ReaderExtensions
{
    /// <summary>
    /// A counted array of items, each at least <paramref name="minBytes"/> long — the count
    /// is checked against what the file still holds before any item is read.
    /// </summary>
    public static T[] ReadList<T>(this XnbContentReader r, int minBytes, Func<XnbContentReader, T> read)
    {
        // A zero count yields an empty array; items are read strictly one after another.
        var items = new T[r.ReadCount(minBytes)];
        for (var i = 0; i < items.Length; i++)
        {
            items[i] = read(r);
        }
        return items;
    }

    /// <summary>
    /// A count-like value the game stores signed: negative is corrupt, not a quantity.
    /// </summary>
    public static int ReadNonNegative(this XnbContentReader r)
    {
        var value = r.ReadInt32();
        // Zero is accepted; only negative values fail.
        if (value < 0)
        {
            throw new InvalidDataException($"negative value {value}");
        }
        return value;
    }
}
