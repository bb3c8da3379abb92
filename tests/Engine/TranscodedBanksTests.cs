/*
 * Checks TranscodedBanks, which turns XACT wave banks holding WMA waves into banks of PCM samples.
 * WmaBank builds a one-wave bank by hand. TranscodedBanks hands each WMA wave, wrapped as an xWMA
 * RIFF file along with its channel count and rate, to the decoder the factory returns. It then
 * writes the decoded samples into a new bank that it keeps in a cache folder. A second instance
 * over the same folder returns the cached bank without calling its factory. A bank with no WMA
 * comes back as the same array, unreadable bytes throw, and a factory that returns no decoder
 * makes a WMA bank fail.
 */
using System.Buffers.Binary;
using System.Text;
using TelreLin.Content.Audio;
using TelreLin.Engine.Audio;
using Xunit;

namespace TelreLin.Tests.Engine;

public class TranscodedBanksTests
{
    /// <summary>
    /// A wave bank of one mono xWMA wave (24000 bytes a second, blocks of 929), with the seek
    /// table a WMA wave carries, laid out as XACT writes one.
    /// </summary>
    static byte[] WmaBank(byte[] wma)
    {
        // The section offsets work out to properties at 52 (96 bytes), entries at 148 (24 bytes),
        // the seek table at 172 (12 bytes) and wave data at 184.
        const int props = 52, entries = props + 96, seek = entries + 24, data = seek + 12;
        var bank = new byte[data + wma.Length];
        void Put(int at, int value) => BinaryPrimitives.WriteInt32LittleEndian(bank.AsSpan(at), value);
        "WBND"u8.CopyTo(bank);
        Put(4, 45);
        Put(8, 43);
        (int, int)[] segments = [(props, 96), (entries, 24), (seek, 12), (data, 0), (data, wma.Length)];
        // The header holds five offset and length pairs from byte 12, eight bytes each. The fourth
        // is an empty section at the data offset, and the fifth covers the wma bytes.
        for (int i = 0; i < segments.Length; i++)
        {
            Put(12 + i * 8, segments[i].Item1);
            Put(16 + i * 8, segments[i].Item2);
        }

        // The properties flag the bank as carrying seek tables and, at props + 8, give it the name
        // Voices, which the test reads back.
        Put(props, (int)WaveBankFile.SeekTablesFlag);
        Put(props + 4, 1);
        Encoding.ASCII.GetBytes("Voices").CopyTo(bank, props + 8);
        Put(props + 72, 24);
        Put(props + 80, 4);
        Put(entries, 0);
        // The entry packs a mono WMA format at 22050 Hz. The decoder must receive exactly this
        // channel count and rate.
        BinaryPrimitives.WriteUInt32LittleEndian(bank.AsSpan(entries + 4),
            new MiniWaveFormat(WaveFormat.Wma, 1, 22050, 1 << 5, false).Packed);
        // The entry's length covers the whole wma payload.
        Put(entries + 12, wma.Length);
        // The seek table: the wave's table at 0 past the offsets, one packet ending at the data's end.
        Put(seek, 0);
        Put(seek + 4, 1);
        Put(seek + 8, wma.Length);
        wma.CopyTo(bank, data);
        return bank;
    }

    [Fact]
    public void WmaBankIsRewrittenAsPcmOnceAndKept()
    {
        string cache = Directory.CreateTempSubdirectory("telrelin-transcoded").FullName;
        try
        {
            byte[] bank = WmaBank([1, 2, 3, 4, 5, 6, 7, 8, 9]);
            var decoded = new List<(byte[] Xwma, int Channels, int Rate)>();
            byte[] samples = [10, 0, 20, 0, 30, 0, 40, 0];
            // The factory's decoder records each call and returns the same eight bytes every time.
            var transcoded = new TranscodedBanks(cache, () => (xwma, channels, rate) =>
            {
                decoded.Add((xwma, channels, rate));
                return samples;
            });

            byte[] playable = transcoded.Playable("Audio/Voices.xwb", bank);
            var (xwma, channels, rate) = Assert.Single(decoded);
            // The decoder receives an xWMA RIFF file, not the raw bank bytes.
            Assert.Equal("RIFF", Encoding.ASCII.GetString(xwma, 0, 4));
            Assert.Equal("XWMA", Encoding.ASCII.GetString(xwma, 8, 4));
            Assert.Equal((1, 22050), (channels, rate));
            var rewritten = WaveBankFile.Read(playable);
            var wave = Assert.Single(rewritten.Entries);
            // The eight decoded bytes read as four 16-bit mono samples, which gives Wide and a
            // duration of 4.
            Assert.Equal(WaveFormat.Pcm, wave.Format.Tag);
            Assert.True(wave.Format.Wide);
            Assert.Equal(4, wave.Duration);
            Assert.Equal(samples, rewritten.Wave(wave).ToArray());
            Assert.Equal("Voices", rewritten.Name);

            // Another run finds it in the cache, and decodes nothing.
            var again = new TranscodedBanks(cache, () => throw new InvalidOperationException("no decoding wanted"));
            // Equal bytes with a factory that throws if called show that the result came from the
            // cache.
            Assert.Equal(playable, again.Playable("Audio/Voices.xwb", bank));
        }
        finally
        {
            Directory.Delete(cache, true);
        }
    }

    [Fact]
    public void BankWithoutWmaIsPlayableAsItIs()
    {
        byte[] bank = WaveBankWriter.Write("Sfx", [new WaveBankWave(0, 2, new MiniWaveFormat(WaveFormat.Pcm, 1, 22050, 2, true), [1, 0, 2, 0], 0, 0, null)]);
        var transcoded = new TranscodedBanks(Path.Combine(Path.GetTempPath(), "telrelin-unused"), () => throw new InvalidOperationException());
        // With no WMA wave the very same array comes back, and the decoder factory is never
        // called.
        Assert.Same(bank, transcoded.Playable("Audio/Sfx.xwb", bank));
        Assert.Throws<InvalidDataException>(() => transcoded.Playable("Audio/Bad.xwb", [1, 2, 3]));
    }

    [Fact]
    public void WmaBankWithoutDecoderIsRefused()
    {
        var transcoded = new TranscodedBanks(Path.Combine(Path.GetTempPath(), "telrelin-unused"), () => null);
        var error = Assert.Throws<InvalidDataException>(() => transcoded.Playable("Audio/Voices.xwb", WmaBank([1, 2, 3])));
        // The error message names the decoding program given by WmaDecoders.
        Assert.Contains(WmaDecoders.Program, error.Message);
    }
}
