using System;
using System.Buffers.Binary;
using System.IO;

namespace TelreLin.Content.Lzx;

/// <summary>
/// A canonical Huffman table. It is decoded through a lookup table indexed by the next bits of the
/// stream, as many as the longest code has.
/// </summary>
internal sealed class HuffmanTable
{
    /// <summary>
    /// Canonical order puts shorter codes first and, within one length, orders them by symbol
    /// index. The code doubles each time the length grows.
    /// </summary>
    public const int MaxCodeLength = 16;

    private readonly ushort[] symbols;
    private readonly byte[] lengths;
    private readonly int tableBits;

    private HuffmanTable(ushort[] symbols, byte[] lengths, int tableBits)
    {
        this.symbols = symbols;
        this.lengths = lengths;
        this.tableBits = tableBits;
    }

    /// <summary>
    /// Builds the canonical codes for <paramref name="codeLengths"/> (one length per symbol, 0 =
    /// unused). An over-subscribed tree is rejected. An incomplete one is tolerated: its unused
    /// entries read as symbol 0 of length 0, which fails on lookup.
    /// </summary>
    public static HuffmanTable Build(ReadOnlySpan<byte> codeLengths)
    {
        int maxLength = 0;
        foreach (byte length in codeLengths)
        {
            if (length > MaxCodeLength) throw new InvalidDataException($"Huffman code length {length} exceeds {MaxCodeLength}");
            maxLength = Math.Max(maxLength, length);
        }

        // A table this small would still need at least 2^1 entries; length 0 trees are legal (an
        // empty tree) and every lookup then fails, which is the right answer for a stream using one.
        int tableBits = Math.Max(maxLength, 1);
        int tableSize = 1 << tableBits;
        var symbols = new ushort[tableSize];
        var lengths = new byte[tableSize];

        int code = 0;
        for (int length = 1; length <= maxLength; length++)
        {
            for (int symbol = 0; symbol < codeLengths.Length; symbol++)
            {
                if (codeLengths[symbol] != length) continue;
                // Each code fills every entry that begins with it. With tableBits 4, the length-2
                // code 01 covers entries 0100 to 0111, that is 4 to 7.
                int start = code << (tableBits - length);
                int end = (code + 1) << (tableBits - length);
                // Having more codes than the lengths allow pushes past the end of the table.
                if (end > tableSize) throw new InvalidDataException("over-subscribed Huffman tree");
                symbols.AsSpan(start, end - start).Fill((ushort)symbol);
                lengths.AsSpan(start, end - start).Fill((byte)length);
                code++;
            }
            code <<= 1;
        }

        return new HuffmanTable(symbols, lengths, tableBits);
    }

    public int Decode(ref LzxBitReader reader)
    {
        int index = (int)reader.Peek(tableBits);
        byte length = lengths[index];
        if (length == 0) throw new InvalidDataException("invalid Huffman code");
        // Peek took tableBits bits, but only the code's own length is consumed.
        reader.Skip(length);
        return symbols[index];
    }
}
