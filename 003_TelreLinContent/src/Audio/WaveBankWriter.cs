using System.Buffers.Binary;
using System.Linq;
using System.Text;

namespace TelreLin.Content.Audio;

/// <summary>
/// Writes a wavebank (a .xwb) whole, the inverse of <see cref="WaveBankInfo.Read"/> and <see cref="WaveBankReader"/>.
/// </summary>
/// <remarks>
/// The layout is XACT 3's: the signature, a version and a header version, then five segments at byte 12, each a
/// u32 offset and a u32 length: the bank properties (96 bytes), the entries at 24 bytes (a u32 flags and duration,
/// the u32 format, u32 play-region offset and length, u32 loop start and length), an empty segment, the names at
/// 64 a go, then the padded data.
/// </remarks>
public static class WaveBankWriter {
	/// <summary>The version written after the signature.</summary>
	public const int Version = 45;

	/// <summary>The header version written after the version.</summary>
	public const int HeaderVersion = 43;

	/// <summary>An entry's size: the flags and duration, the format, the play region and the loop region.</summary>
	public const int EntrySize = 24;

	/// <summary>A name's full width, a nul or not.</summary>
	public const int NameSize = 64;

	/// <param name="name">The bank's name, 63 characters at most.</param>
	/// <param name="alignment">The boundary each entry's data is padded to; at least 1.</param>
	public static byte[] Write(string name, IReadOnlyList<WaveBankWave> waves, int alignment = 4, ulong buildTime = 0) {
		ArgumentNullException.ThrowIfNull(name);
		ArgumentNullException.ThrowIfNull(waves);
		// One byte of the 64-byte name field must stay a nul. Non-ASCII characters encode as '?',
		// one byte each.
		if (Encoding.ASCII.GetByteCount(name) >= NameSize || alignment < 1 || waves.Any(w => w.Format.Tag == WaveFormat.Wma)) {
			throw new ArgumentException("a bank name of 63 characters at most, an alignment of 1 or more, and no WMA");
		}

		bool hasNames = waves.Any(w => w.Name is not null);

		const int headerOffset = 52;
		int metadataOffset = headerOffset + 96;
		// The entry table follows the 96 properties bytes directly, so with no waves it is empty
		// at byte 148.
		int entriesOffset = metadataOffset + waves.Count * EntrySize;
		// The third segment is empty, so the names start where it would.
		int namesOffset = entriesOffset;
		// For two named waves at alignment 4: entries end at 196, names at 324, and 324 is already
		// aligned.
		int dataOffset = Align(namesOffset + (hasNames ? waves.Count * NameSize : 0), alignment);

		// Every entry's data follows the last one's padding.
		int[] offset = new int[waves.Count];
		int end = 0;
		for (int i = 0; i < waves.Count; i++) {
			offset[i] = end;
			// With data lengths 5 and 3 at alignment 4, the offsets are 0 and 8 and end is 12.
			end = Align(checked(end + waves[i].Data.Length), alignment);
		}

		// The array starts zeroed, so the padding and every unused name byte stay nul.
		byte[] file = new byte[checked(dataOffset + end)];
		"WBND"u8.CopyTo(file);
		Put(file, 4, Version);
		Put(file, 8, HeaderVersion);
		(int, int)[] segments = [
			(headerOffset, 96),
			(metadataOffset, waves.Count * EntrySize),
			(entriesOffset, 0),
			(namesOffset, hasNames ? waves.Count * NameSize : 0),
			(dataOffset, end),
		];
		for (int i = 0; i < segments.Length; i++) {
			Put(file, 12 + i * 8, segments[i].Item1);
			Put(file, 16 + i * 8, segments[i].Item2);
		}

		// The bank properties: the flags (no streaming, no compact entries), the entry count, the name, the
		// entry and name sizes, the alignment, and the time the bank was built.
		Put(file, headerOffset, hasNames ? 0x00010000 : 0);
		Put(file, headerOffset + 4, waves.Count);
		// The name takes at most 63 bytes of its 64, so its nul comes from the zeroed array.
		Encoding.ASCII.GetBytes(name).CopyTo(file, headerOffset + 8);
		Put(file, headerOffset + 72, EntrySize);
		Put(file, headerOffset + 76, NameSize);
		Put(file, headerOffset + 80, alignment);
		BinaryPrimitives.WriteUInt64LittleEndian(file.AsSpan(headerOffset + 88, 8), buildTime);

		for (int i = 0; i < waves.Count; i++) {
			WaveBankWave wave = waves[i];
			int entry = metadataOffset + i * EntrySize;
			// Flags fill the low 4 bits and Duration the upper 28 of one u32. Flags 1 with
			// Duration 100 writes 0x641.
			if (wave.Duration is < 0 or >= 1 << 28 || wave.Flags is < 0 or > 15) {
				throw new ArgumentException($"wave {i}: a length or flags the entry cannot hold");
			}

			Put(file, entry, wave.Flags | (wave.Duration << 4));
			BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(entry + 4, 4), wave.Format.Packed);
			// Play-region offsets count from the start of the data segment, not the file.
			Put(file, entry + 8, offset[i]);
			Put(file, entry + 12, wave.Data.Length);
			Put(file, entry + 16, wave.LoopStart);
			Put(file, entry + 20, wave.LoopLength);
			wave.Data.CopyTo(file, dataOffset + offset[i]);

			// The name, clipped to the 63 characters a nul needs and padded with nuls to the full width.
			if (wave.Name is string named) {
				byte[] bytes = Encoding.ASCII.GetBytes(named);
				// A wave with no name leaves its 64 bytes all nul while others in the bank carry
				// names.
				bytes.AsSpan(0, Math.Min(bytes.Length, 63)).CopyTo(file.AsSpan(namesOffset + i * NameSize));
			}
		}

		return file;
	}

	static int Align(int value, int alignment) {
		// Align(13, 4) is 16. Values already on a boundary stay put.
		return checked((value + alignment - 1) / alignment * alignment);
	}

	static void Put(byte[] file, int at, int value) {
		BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(at, 4), value);
	}
}
