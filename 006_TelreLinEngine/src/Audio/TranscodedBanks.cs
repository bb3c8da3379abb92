using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TelreLin.Content.Audio;

namespace TelreLin.Engine.Audio;

/// <summary>
/// Wave banks made playable: a bank holding xWMA waves, which the audio runtime does not
/// play, is rewritten with <see cref="WaveBankWriter"/> into a bank of 16-bit PCM, its WMA
/// decoded by what <see cref="WmaDecoders.Find"/> finds, and kept in a cache folder so that
/// the decoding happens once per bank.
/// </summary>
public sealed class TranscodedBanks
{
    private readonly Func<WmaDecoder?> findDecoder;
    private WmaDecoder? decoder;
    private bool looked;

    /// <summary>
    /// Banks cached in <paramref name="directory"/>, decoded by the decoder
    /// <paramref name="findDecoder"/> finds when the first WMA bank needs one.
    /// </summary>
    public TranscodedBanks(string directory, Func<WmaDecoder?> findDecoder)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        this.findDecoder = findDecoder ?? throw new ArgumentNullException(nameof(findDecoder));
        Directory = directory;
    }

    /// <summary>Where the rewritten banks are kept: the data folder's own.</summary>
    public static string DefaultDirectory => DataFolder.Of("Transcoded");

    /// <summary>The cache folder.</summary>
    public string Directory { get; }

    /// <summary>
    /// The bank <paramref name="bank"/> (named <paramref name="name"/>) as it can be played: itself
    /// when it holds no WMA, else its PCM rewrite, from the cache when it was made before.
    /// </summary>
    /// <exception cref="InvalidDataException">The bank does not read, or holds WMA and there is no decoder, or a wave does not decode.</exception>
    public byte[] Playable(string name, byte[] bank)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(bank);
        WaveBankFile file = WaveBankFile.Read(bank);
        if (!file.Entries.Any(e => e.Format.Tag == WaveFormat.Wma))
        {
            return bank;
        }

        // The bank's own bytes name its rewrite, so a changed bank is decoded again.
        string hash = Convert.ToHexString(SHA256.HashData(bank), 0, 8);
        string cached = Path.Combine(Directory, $"{Path.GetFileNameWithoutExtension(name)}-{hash}.xwb");
        if (File.Exists(cached))
        {
            return File.ReadAllBytes(cached);
        }

        if (!looked)
        {
            looked = true;
            decoder = findDecoder();
        }

        if (decoder is null)
        {
            throw new InvalidDataException($"{name} holds WMA and no decoder ({WmaDecoders.Program}) was found");
        }

        byte[] rewritten = WaveBankWriter.Write(file.Name, Waves(file, decoder), Math.Max(1, file.Alignment), file.BuildTime);
        System.IO.Directory.CreateDirectory(Directory);
        // Written aside and moved in, so an interrupted run leaves no half bank in the cache.
        string partial = cached + ".part";
        File.WriteAllBytes(partial, rewritten);
        File.Move(partial, cached, overwrite: true);
        return rewritten;
    }

    /// <summary>The bank's waves, the WMA ones decoded to 16-bit PCM and the rest as they are.</summary>
    private static List<WaveBankWave> Waves(WaveBankFile file, WmaDecoder decoder)
    {
        List<WaveBankWave> waves = [];
        foreach (WaveBankEntry entry in file.Entries)
        {
            MiniWaveFormat format = entry.Format;
            if (format.Tag != WaveFormat.Wma)
            {
                waves.Add(new WaveBankWave(entry.Flags, entry.Duration, format, file.Wave(entry).ToArray(),
                    entry.LoopStart, entry.LoopLength, entry.Name));
                continue;
            }

            byte[] samples = decoder(XwmaFile.Wrap(entry, file.Wave(entry)), format.Channels, format.SampleRate);
            int frame = 2 * Math.Max(1, format.Channels);
            // 16-bit PCM: "wide" samples, a block being one sample of every channel.
            var pcm = new MiniWaveFormat(WaveFormat.Pcm, format.Channels, format.SampleRate, frame, Wide: true);
            waves.Add(new WaveBankWave(entry.Flags, samples.Length / frame, pcm, samples,
                entry.LoopStart, entry.LoopLength, entry.Name));
        }

        return waves;
    }
}
