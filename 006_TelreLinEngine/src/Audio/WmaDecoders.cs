using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TelreLin.Engine.Audio;

/// <summary>
/// The WMA decoders this machine has. Magicka keeps some of its sound as xWMA, which the
/// audio runtime does not play; <see cref="TranscodedBanks"/> has it decoded once by one
/// of these and keeps the result.
/// </summary>
public static class WmaDecoders
{
    /// <summary>The program that decodes: FFmpeg, which reads xWMA and decodes both WMA versions.</summary>
    public const string Program = "ffmpeg";

    /// <summary>
    /// A decoder through the first <see cref="Program"/> on the PATH; null when there is none.
    /// </summary>
    public static WmaDecoder? Find()
    {
        string executable = OperatingSystem.IsWindows() ? Program + ".exe" : Program;
        string? found = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder, executable))
            .FirstOrDefault(File.Exists);
        return found is null ? null : (xwma, channels, sampleRate) => Decode(found, xwma, channels, sampleRate);
    }

    /// <summary>Runs <paramref name="ffmpeg"/> over the wave, the file in on its input and the samples out on its output.</summary>
    private static byte[] Decode(string ffmpeg, byte[] xwma, int channels, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(xwma);
        var start = new ProcessStartInfo(ffmpeg)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string argument in new[]
        {
            "-hide_banner", "-loglevel", "error", "-f", "xwma", "-i", "pipe:0",
            "-f", "s16le", "-acodec", "pcm_s16le", "-ac", channels.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-ar", sampleRate.ToString(System.Globalization.CultureInfo.InvariantCulture), "pipe:1",
        })
        {
            start.ArgumentList.Add(argument);
        }

        using Process process = Process.Start(start) ?? throw new InvalidDataException($"{ffmpeg} did not start");
        // The input is written while the output is read, or a full pipe would hold both sides.
        Task writing = Task.Run(() =>
        {
            using Stream input = process.StandardInput.BaseStream;
            input.Write(xwma);
        });
        Task<string> errors = process.StandardError.ReadToEndAsync();
        using var samples = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(samples);
        process.WaitForExit();
        try
        {
            writing.Wait();
        }
        catch (AggregateException error) when (error.InnerException is IOException)
        {
            // A decoder that stops reading early closes the pipe; its exit code says why.
        }

        if (process.ExitCode != 0)
        {
            throw new InvalidDataException($"the WMA does not decode: {errors.Result.Trim()}");
        }

        return samples.ToArray();
    }
}
