using System;
using System.Buffers.Binary;
using System.IO;

namespace TelreLin.Content.Lzx;

public sealed partial class LzxDecoder
{
    /// <summary>
    /// Starts the next block: its three-bit type and 24-bit length, then what the type carries
    /// before its data. An aligned block brings the aligned-offset tree ahead of the main and
    /// length trees, a verbatim block just those two, and an uncompressed block realigns to a
    /// word and brings the three recent match offsets as raw bytes.
    /// </summary>
    /// <exception cref="InvalidDataException">The block type is not one of the three.</exception>
    private void ReadBlockHeader(ref LzxBitReader reader)
    {
        var type = (LzxBlockType)reader.Read(3);
        // The length is read in two parts, the high sixteen bits first.
        int length = (int)(reader.Read(16) << 8 | reader.Read(8));
        switch (type)
        {
            case LzxBlockType.Aligned:
                Span<byte> aligned = stackalloc byte[AlignedSymbols];
                for (int i = 0; i < AlignedSymbols; i++) aligned[i] = (byte)reader.Read(3);
                alignedTree = HuffmanTable.Build(aligned);
                ReadTrees(ref reader);
                break;
            case LzxBlockType.Verbatim:
                ReadTrees(ref reader);
                break;
            case LzxBlockType.Uncompressed:
                reader.AlignForRawData();
                var offsets = reader.ReadRaw(12);
                r0 = BinaryPrimitives.ReadUInt32LittleEndian(offsets);
                r1 = BinaryPrimitives.ReadUInt32LittleEndian(offsets[4..]);
                r2 = BinaryPrimitives.ReadUInt32LittleEndian(offsets[8..]);
                break;
            default:
                throw new InvalidDataException($"LZX block type {(int)type} is not verbatim, aligned or uncompressed");
        }
        blockType = type;
        blockRemaining = length;
    }
}
