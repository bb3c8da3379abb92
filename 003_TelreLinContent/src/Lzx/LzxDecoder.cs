using System;
using System.IO;

namespace TelreLin.Content.Lzx;

/// <summary>
/// LZX as used inside XNBs. The decoder keeps its window, trees and three recent match offsets
/// across frames, so one decoder must stay alive for a whole asset and be fed its frames in order.
/// E8 call translation is not supported.
/// </summary>
public sealed partial class LzxDecoder
{
    /// <summary>
    /// The smallest window accepted.
    /// </summary>
    private const int MinWindowBits = 15;

    /// <summary>
    /// The largest window accepted.
    /// </summary>
    private const int MaxWindowBits = 19;

    /// <summary>
    /// The number of symbols in the length tree.
    /// </summary>
    private const int LengthSymbols = 249;

    private const int PretreeSymbols = 20;
    private const int AlignedSymbols = 8;
    private const int MinMatch = 2;

    private readonly byte[] window;
    /// <summary>
    /// This array is kept between blocks because new code lengths are read as deltas against the
    /// previous ones. It and lengthLengths must never be cleared.
    /// </summary>
    private readonly byte[] mainLengths;
    private readonly byte[] lengthLengths = new byte[LengthSymbols];

    private int windowPosition;
    private bool headerRead;
    private bool faulted;

    // Everything below this amount of output came from blocks left over from the previous frame,
    // so it has to be stepped over rather than emitted again.
    private int carry;

    private LzxBlockType blockType;
    private int blockRemaining;
    // Bytes of the current uncompressed block copied so far, across frames.
    private int rawBlockCopied;
    private HuffmanTable? mainTree;
    private HuffmanTable? lengthTree;
    private HuffmanTable? alignedTree;

    // The three most recently used match offsets.
    private uint r0 = 1;
    private uint r1 = 1;
    private uint r2 = 1;

    /// <param name="windowBits">Log2 of the window size; 16 (64 KB) by default.</param>
    public LzxDecoder(int windowBits = 16)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(windowBits, MinWindowBits);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(windowBits, MaxWindowBits);

        window = new byte[1 << windowBits];

        // 256 literal lengths plus 8 match headers for each position slot; there are twice as
        // many slots as window bits.
        int slots = windowBits * 2;
        mainLengths = new byte[256 + slots * 8];
    }

    /// <summary>
    /// Decompresses one frame into <paramref name="output"/> (at most half the window).
    /// </summary>
    public void Decompress(ReadOnlySpan<byte> compressed, Span<byte> output)
    {
        // Frame bytes are copied out only after the whole frame is decoded. Until then they must
        // survive in the window, together with any bytes carried over from the previous frame.
        if (output.Length > window.Length / 2)
        {
            throw new ArgumentException("frame larger than half the window", nameof(output));
        }
        if (faulted) throw new InvalidOperationException("the LZX stream failed earlier and cannot continue");

        try
        {
            DecompressFrame(compressed, output);
        }
        catch (InvalidDataException)
        {
            // Block and tree state is partially advanced by now, so retrying would not resync and
            // would read whatever the next stream puts down as if it were continuing this one.
            faulted = true;
            throw;
        }
    }

    private void DecompressFrame(ReadOnlySpan<byte> compressed, Span<byte> output)
    {
        var reader = new LzxBitReader(compressed);

        if (!headerRead)
        {
            // The stream's first bit is the E8 flag. It appears once per stream, not once per
            // frame.
            if (reader.Read(1) != 0)
            {
                throw new InvalidDataException("LZX E8 call translation is not supported");
            }
            headerRead = true;
        }

        // Bytes carried over from the last frame are already in the window and count towards this
        // one.
        int produced = carry;
        while (produced < output.Length)
        {
            if (blockRemaining == 0) ReadBlockHeader(ref reader);

            // The run is capped by both the block and the frame. A match can still end past the
            // frame, and that overshoot becomes the next carry.
            int run = Math.Min(blockRemaining, output.Length - produced);
            int consumed = blockType == LzxBlockType.Uncompressed
                ? CopyRaw(ref reader, run)
                : DecodeSymbols(ref reader, run);

            // A match may overshoot the frame, but never the block it belongs to; one that does
            // comes from a truncated or corrupt stream.
            if (consumed > blockRemaining)
            {
                throw new InvalidDataException("LZX match runs past the end of its block");
            }

            blockRemaining -= consumed;
            produced += consumed;
        }

        // What comes next in the stream has already been accepted as produced, so it is emitted
        // first next time.
        carry = produced - output.Length;
        // This is the start of this frame's bytes. Example: the window position is 100 and carry
        // is 3, then 40 bytes are decoded for a 40-byte frame. Produced is 43, read is 140 - 43 =
        // 97, and 3 bytes carry over.
        int read = windowPosition - produced;
        for (int i = 0; i < output.Length; i++)
        {
            output[i] = window[(read + i) & (window.Length - 1)];
        }
    }

    /// <summary>
    /// The main tree is 256 literal lengths followed by 8 per position slot, read in two runs, and
    /// the length tree has 249 entries.
    /// </summary>
    private void ReadTrees(ref LzxBitReader reader)
    {
        ReadLengths(ref reader, mainLengths.AsSpan(0, 256));
        ReadLengths(ref reader, mainLengths.AsSpan(256));
        mainTree = HuffmanTable.Build(mainLengths);

        ReadLengths(ref reader, lengthLengths);
        lengthTree = HuffmanTable.Build(lengthLengths);
    }

    /// <summary>
    /// Code lengths are delta-coded against their previous value mod 17, so a pre-tree symbol 17 is
    /// a zero run, 18 a longer one and 19 a run of one repeated delta.
    /// </summary>
    private static void ReadLengths(ref LzxBitReader reader, Span<byte> lengths)
    {
        Span<byte> pre = stackalloc byte[PretreeSymbols];
        for (int i = 0; i < PretreeSymbols; i++) pre[i] = (byte)reader.Read(4);
        var preTree = HuffmanTable.Build(pre);

        int i2 = 0;
        while (i2 < lengths.Length)
        {
            int symbol = preTree.Decode(ref reader);
            switch (symbol)
            {
                case 17:
                    // Code 17 gives 4 to 19 zeros, and code 18 gives 20 to 51.
                    i2 = Fill(lengths, i2, (int)reader.Read(4) + 4, 0);
                    break;
                case 18:
                    i2 = Fill(lengths, i2, (int)reader.Read(5) + 20, 0);
                    break;
                case 19:
                    // Code 19 repeats one value 4 or 5 times. The delta applies to the length at
                    // the run's first position.
                    int run = (int)reader.Read(1) + 4;
                    int delta = preTree.Decode(ref reader);
                    // A value of 17 to 19 would be another run code.
                    if (delta > 16) throw new InvalidDataException("LZX code length run with a run code as its value");
                    i2 = Fill(lengths, i2, run, Delta(lengths[i2], delta));
                    break;
                default:
                    lengths[i2] = Delta(lengths[i2], symbol);
                    i2++;
                    break;
            }
        }
    }

    /// <summary>
    /// Example: previous 5 and code 7 give (5 - 7 + 17) % 17 = 15. Code 0 keeps the previous
    /// length.
    /// </summary>
    private static byte Delta(byte previous, int code) => (byte)((previous - code + 17) % 17);

    private static int Fill(Span<byte> lengths, int start, int count, byte value)
    {
        if (start + count > lengths.Length)
        {
            throw new InvalidDataException("LZX code length run past the end of its tree");
        }
        lengths.Slice(start, count).Fill(value);
        return start + count;
    }

    private int CopyRaw(ref LzxBitReader reader, int count)
    {
        var raw = reader.ReadRaw(count);
        foreach (var b in raw) Put(b);
        rawBlockCopied += count;

        // Only the frame that finishes the block owes a pad byte: a block split across frames lays
        // its data out as if it were one, so a pad byte per frame would over-advance the stream.
        if (blockRemaining == count)
        {
            reader.SkipRawPadding(rawBlockCopied);
            rawBlockCopied = 0;
        }
        return count;
    }

    /// <summary>
    /// Decodes up to <paramref name="run"/> bytes; a match whose three-bit length header is 7 reads
    /// the rest of its length from the length tree.
    /// </summary>
    private int DecodeSymbols(ref LzxBitReader reader, int run)
    {
        var tree = mainTree ?? throw new InvalidDataException("LZX block without trees");

        int produced = 0;
        while (produced < run)
        {
            int symbol = tree.Decode(ref reader);
            if (symbol < 256)
            {
                Put((byte)symbol);
                produced++;
                continue;
            }

            symbol -= 256;
            // The low three bits are the length header and the rest is the position slot. Header 3
            // gives length 5. Header 7 gives 9 to 257 once the length-tree symbol is added.
            int length = symbol & 7;
            if (length == 7) length += lengthTree!.Decode(ref reader);
            length += MinMatch;

            uint offset = MatchOffset(ref reader, symbol >> 3);
            CopyMatch(offset, length);
            produced += length;
        }
        return produced;
    }

    /// <summary>
    /// Slots 0–2 reuse the recently used distances; any higher slot encodes a new distance as the
    /// slot's base minus two plus its extra bits, which then becomes the most recent one.
    /// </summary>
    private uint MatchOffset(ref LzxBitReader reader, int slot)
    {
        switch (slot)
        {
            case 0:
                return r0;
            case 1:
                (r0, r1) = (r1, r0);
                return r0;
            case 2:
                (r0, r2) = (r2, r0);
                return r0;
        }

        // Only slots 3 and up reach this point. Example: slot 5 has base 6 and one extra bit,
        // giving distance 4 or 5. Slot 3 has base 3 and no bits, giving 1.
        int extraBits = ExtraBits[slot];
        uint verbatim;
        // Slots with fewer than three extra bits read them all verbatim, even in aligned blocks.
        if (blockType == LzxBlockType.Aligned && extraBits >= 3)
        {
            // The low three bits come from the aligned tree instead.
            uint high = extraBits > 3 ? reader.Read(extraBits - 3) << 3 : 0;
            verbatim = (uint)(PositionBase[slot] - 2) + high + (uint)alignedTree!.Decode(ref reader);
        }
        else
        {
            verbatim = (uint)(PositionBase[slot] - 2) + reader.Read(extraBits);
        }

        (r0, r1, r2) = (verbatim, r0, r1);
        return verbatim;
    }

    private void CopyMatch(uint offset, int length)
    {
        if (offset == 0 || offset > window.Length || offset > windowPosition)
        {
            // Distances come from the compressed data, so one reaching beyond the window or before
            // the start of the decoded data is rejected.
            throw new InvalidDataException($"LZX match offset {offset} outside the decoded data");
        }

        int mask = window.Length - 1;
        int source = windowPosition - (int)offset;
        // The copy goes byte by byte, so a match may overlap its own output. Offset 1 with length
        // 4 repeats the last byte four times.
        for (int i = 0; i < length; i++) Put(window[(source + i) & mask]);
    }

    private void Put(byte value)
    {
        window[windowPosition & (window.Length - 1)] = value;
        windowPosition++;
    }

    // Extra bits per position slot: slots come in pairs sharing a count, which is capped at 17 bits.
    private static readonly int[] ExtraBits = BuildExtraBits();
    private static readonly int[] PositionBase = BuildPositionBase();

    private static int[] BuildExtraBits()
    {
        var table = new int[52];
        int bits = 0;
        for (int i = 0; i < 52; i += 2)
        {
            table[i] = table[i + 1] = bits;
            // The counts run 0, 0, 0, 0, 1, 1, 2, 2, and so on up to 17. The first two pairs share
            // 0 because the increment is skipped once.
            if (i != 0 && bits < 17) bits++;
        }
        return table;
    }

    private static int[] BuildPositionBase()
    {
        var table = new int[52];
        // Each base is the previous base plus the number of distances the previous slot covers.
        // The bases run 0, 1, 2, 3, 4, 6, 8, 12, 16, and onward.
        for (int i = 1; i < 52; i++) table[i] = table[i - 1] + (1 << ExtraBits[i - 1]);
        return table;
    }
}
