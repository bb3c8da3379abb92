/*
 * Tests the XACT wave bank code by writing banks with WaveBankWriter and reading them back. Tests
 * check names, formats, offsets and sample data, and that bad input is refused. One test writes a
 * PCM copy and an MS ADPCM copy of a test tone and reads them with WaveBankFile. Another writes a
 * bank to a temporary file and reads only its header through WaveBankInfo. A third checks the
 * errors raised for a wrong version, a blank buffer and an oversized ADPCM block.
 */
using TelreLin.Content.Audio;
using Xunit;

namespace TelreLin.Tests.Content;

public class AudioTests
{
    /// <summary>A quarter second of a 441 Hz tone at 22050 Hz, mono.</summary>
    private static short[] Tone() =>
        [.. Enumerable.Range(0, 5512).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 441 * i / 22050)))];

    [Fact]
    public void WaveBankWithPcmAndAdpcmWavesReadsBack()
    {
        short[] tone = Tone();
        // Two bytes per sample, so the 5512-sample tone gives 11024 PCM bytes.
        byte[] pcm = new byte[tone.Length * 2];
        Buffer.BlockCopy(tone, 0, pcm, 0, pcm.Length);
        // The same block size goes to the encoder, the format and the decoder, and is checked
        // again after reading.
        const int block = 36;
        byte[] adpcm = MsAdpcm.Encode(tone, 1, block);
        // The 512-byte alignment is what the offset check on the ADPCM entry below relies on.
        byte[] bank = WaveBankWriter.Write("Music", [
            new WaveBankWave(0, tone.Length, new MiniWaveFormat(WaveFormat.Pcm, 1, 22050, 2, true), pcm, 0, 0, "tone_pcm"),
            new WaveBankWave(0, tone.Length, MiniWaveFormat.Adpcm(1, 22050, block), adpcm, 0, 0, "tone_adpcm"),
        ], alignment: 512);

        WaveBankFile file = WaveBankFile.Read(bank);

        Assert.Equal("Music", file.Name);
        Assert.Equal(["tone_pcm", "tone_adpcm"], file.Entries.Select(e => e.Name));
        WaveBankEntry first = file.Entries[0], second = file.Entries[1];
        Assert.Equal((WaveFormat.Pcm, 22050, tone.Length), (first.Format.Tag, first.Format.SampleRate, first.Duration));
        Assert.Equal(pcm, file.Wave(first).ToArray());
        // The format stores the ADPCM block size less AdpcmBlockBias, so adding the bias back must
        // give 36.
        Assert.Equal((WaveFormat.Adpcm, block), (second.Format.Tag, second.Format.BlockAlign + MiniWaveFormat.AdpcmBlockBias));
        Assert.Equal(0, second.Offset % 512);
        // The decoder is told the sample count, since the last block may hold padding beyond the
        // tone.
        short[] decoded = MsAdpcm.Decode(file.Wave(second), 1, block, tone.Length);
        Assert.Equal(tone.Length, decoded.Length);
        // ADPCM keeps four bits a sample, so the tone comes back close rather than exact.
        Assert.True(tone.Zip(decoded).Max(p => Math.Abs(p.First - p.Second)) < 800);
    }

    [Fact]
    public void WaveBankHeaderNamesEachWavesFormat()
    {
        // A fresh GUID in the name keeps parallel or repeated runs from sharing one file.
        string path = Path.Combine(Path.GetTempPath(), "telrelin-bank-" + Guid.NewGuid().ToString("N") + ".xwb");
        // The second wave's 72 bytes are two 36-byte ADPCM blocks.
        File.WriteAllBytes(path, WaveBankWriter.Write("Sounds", [
            new WaveBankWave(0, 2, new MiniWaveFormat(WaveFormat.Pcm, 1, 8000, 1, false), [1, 2], 0, 0, null),
            new WaveBankWave(0, 2, MiniWaveFormat.Adpcm(2, 8000, 36), new byte[72], 0, 0, null),
        ]));
        // The finally block deletes the file even when an assertion fails.
        try
        {
            WaveBankInfo info = WaveBankInfo.Read(path);

            Assert.Equal(("Sounds", false, false), (info.Name, info.IsStreaming, info.UsesWma));
            Assert.Equal([WaveFormat.Pcm, WaveFormat.Adpcm], info.Entries);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void FilesThatAreNotWaveBanksAreRefused()
    {
        byte[] bank = WaveBankWriter.Write("Sounds", []);
        // Changing byte 4 of an otherwise valid empty bank must be refused as another XACT
        // version.
        bank[4] = 30;
        Assert.Equal("a wave bank of another XACT version", Assert.Throws<InvalidDataException>(() => WaveBankFile.Read(bank)).Message);
        Assert.Throws<InvalidDataException>(() => WaveBankFile.Read(new byte[60]));
        // A 300-byte mono ADPCM block can't be packed, so reading Packed throws.
        Assert.Throws<InvalidOperationException>(() => MiniWaveFormat.Adpcm(1, 22050, 300).Packed);
    }
}
