/*
 * Builds a whole RIFF/XWMA file in memory from one WMA wavebank entry: validation, one up-front
 * allocation, then the fmt, dpds and data chunks written in order by local writers sharing a
 * running offset.
 */
using System.Buffers.Binary;
using System.IO;

namespace TelreLin.Content.Audio;

/// <summary>
/// Wraps an entry's WMA data in a minimal RIFF/XWMA header.
/// </summary>
public static class XwmaFile {
	public const ushort Wma2 = 353;
	public const ushort WmaPro = 354;

	/// <param name="wave">The entry's WMA data.</param>
	public static byte[] Wrap(WaveBankEntry entry, ReadOnlySpan<byte> wave) {
		ArgumentNullException.ThrowIfNull(entry);
		MiniWaveFormat format = entry.Format;
		if (format.Tag != WaveFormat.Wma || entry.SeekTable is not { Count: > 0 } seek || format.WmaByteRate == 0 || format.WmaBlockSize == 0) {
			throw new InvalidDataException("not a WMA wave with a seek table");
		}

		// WAVEFORMATEX (18 bytes) and nothing after the format.
		int size = 4 + (8 + 18) + (8 + seek.Count * 4) + (8 + wave.Length);
		byte[] file = new byte[8 + size];
		int at = 0;
		void Tag(string tag) {
			for (int j = 0; j < 4; j++) {
				file[at++] = (byte) tag[j];
			}
		}
		void U16(int value) {
			BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(at, 2), (ushort) value);
			at += 2;
		}
		void U32(uint value) {
			BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(at, 4), value);
			at += 4;
		}

		Tag("RIFF"); U32((uint) size);
		Tag("XWMA");
		Tag("fmt "); U32(18);
		U16(format.Wide ? WmaPro : Wma2);
		U16(format.Channels);
		U32((uint) format.SampleRate);
		U32((uint) format.AllowedWmaByteRate);
		U16(format.WmaBlockSize);
		// Bits per sample, then a zero extra-size field matching the 18-byte format.
		U16(16);
		U16(0);
		Tag("dpds"); U32((uint) (seek.Count * 4));
		foreach (uint e in seek) {
			U32(e);
		}
		Tag("data"); U32((uint) wave.Length);
		wave.CopyTo(file.AsSpan(at));

		return file;
	}
}
