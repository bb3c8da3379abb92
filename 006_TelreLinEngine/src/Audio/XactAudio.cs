using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TelreLin.Content;
using TelreLin.Content.Localization;
using TelreLin.Content.Magicka;

namespace TelreLin.Engine.Audio;

/// <summary>
/// The game's own sound: its XACT project under <c>Audio/</c> (the global settings, the
/// wave banks and the sound banks) opened in FACT, FAudio's XACT runtime, which plays the
/// cues as the sound designer made them.
/// </summary>
/// <remarks>
/// Each sound bank answers for the <see cref="SoundBanks"/> value of its file's name. Banks
/// in a folder named for a language are the voices of that language: the chosen one's are
/// opened, and those of other languages are not. Without FAudio, or without an audio device,
/// there is no XactAudio and the game goes on silent.
/// </remarks>
public sealed class XactAudio : IAudioBackend
{
    /// <summary>The folder of the XACT project in the content.</summary>
    public const string Folder = "Audio";

    /// <summary>How far ahead FACT prepares a cue, in milliseconds (XACT's default).</summary>
    public const uint LookAhead = 250;

    private readonly nint engine;
    private readonly Dictionary<SoundBanks, nint> soundBanks;
    private readonly List<nint> buffers;
    private readonly byte[]? positioning;
    private readonly ushort channels;
    private readonly object gate = new();
    private bool disposed;

    private XactAudio(nint engine, Dictionary<SoundBanks, nint> soundBanks, List<nint> buffers, byte[]? positioning, ushort channels)
    {
        this.engine = engine;
        this.soundBanks = soundBanks;
        this.buffers = buffers;
        this.positioning = positioning;
        this.channels = channels;
    }

    /// <summary>
    /// Opens the XACT project of <paramref name="files"/> with the voices of
    /// <paramref name="language"/>; wave banks holding WMA go through <paramref name="transcoded"/>.
    /// Null, with the <paramref name="reason"/>, when there is no project, no FAudio, no audio
    /// device or no sound bank that opens.
    /// </summary>
    public static XactAudio? Open(ContentFileSystem files, string language, out string reason, TranscodedBanks? transcoded = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(language);
        IEnumerable<string> listed;
        try
        {
            listed = files.ListFiles(Folder, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            reason = $"no {Folder} folder ({error.Message})";
            return null;
        }

        IEnumerable<string> languages;
        try
        {
            languages = LanguagePack.Available(files);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Without language packs the only voices are those of the language asked for.
            languages = [];
        }

        IReadOnlyList<string> chosen = Chosen(listed, language, languages);

        string? settings = chosen.FirstOrDefault(f => f.EndsWith(".xgs", StringComparison.OrdinalIgnoreCase));
        if (settings is null)
        {
            reason = $"no XACT settings (.xgs) under {Folder}/";
            return null;
        }

        if (!FAudio.TryLoad(out reason))
        {
            return null;
        }

        List<nint> buffers = [];
        if (FAudio.FACTCreateEngine(0, out nint engine) != 0 || engine == 0)
        {
            reason = "FAudio could not make an XACT engine";
            return null;
        }

        var parameters = new FAudio.FACTRuntimeParameters { lookAheadTime = LookAhead };
        byte[] settingsBytes;
        try
        {
            settingsBytes = files.ReadAllBytes(settings);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            FAudio.FACTAudioEngine_Release(engine);
            reason = $"{settings}: {error.Message}";
            return null;
        }

        parameters.pGlobalSettingsBuffer = Copy(settingsBytes, buffers);
        parameters.globalSettingsBufferSize = (uint)settingsBytes.Length;
        uint started = FAudio.FACTAudioEngine_Initialize(engine, ref parameters);
        if (started != 0)
        {
            FAudio.FACTAudioEngine_Release(engine);
            Free(buffers);
            reason = $"no audio device, or {settings} does not read (FACT error 0x{started:X8})";
            return null;
        }

        List<string> problems = [];
        List<nint> waveBanks = [];
        // The wave banks first: a sound bank finds its waves in the wave banks already made.
        foreach (string path in chosen.Where(f => f.EndsWith(".xwb", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                byte[] bank = files.ReadAllBytes(path);
                bank = transcoded?.Playable(path, bank) ?? bank;
                if (FAudio.FACTAudioEngine_CreateInMemoryWaveBank(engine, Copy(bank, buffers), (uint)bank.Length, 0, 0, out nint made) == 0)
                {
                    waveBanks.Add(made);
                }
                else
                {
                    problems.Add($"{path}: FACT does not read the wave bank");
                }
            }
            catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                problems.Add($"{path}: {error.Message}");
            }
        }

        Dictionary<SoundBanks, nint> soundBanks = [];
        foreach (string path in chosen.Where(f => f.EndsWith(".xsb", StringComparison.OrdinalIgnoreCase)))
        {
            // Only a bank's name counts: TryParse alone would also take a numeric file name.
            string name = Path.GetFileNameWithoutExtension(path);
            if (!Enum.GetNames<SoundBanks>().Contains(name, StringComparer.OrdinalIgnoreCase)
                || !Enum.TryParse(name, ignoreCase: true, out SoundBanks which))
            {
                problems.Add($"{path}: no bank of the game has this name");
                continue;
            }

            try
            {
                byte[] bank = files.ReadAllBytes(path);
                if (FAudio.FACTAudioEngine_CreateSoundBank(engine, Copy(bank, buffers), (uint)bank.Length, 0, 0, out nint made) == 0)
                {
                    soundBanks[which] = made;
                }
                else
                {
                    problems.Add($"{path}: FACT does not read the sound bank");
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                problems.Add($"{path}: {error.Message}");
            }
        }

        if (soundBanks.Count == 0)
        {
            reason = $"no sound bank under {Folder}/ opens" + (problems.Count > 0 ? " (" + string.Join("; ", problems) + ")" : "");
            foreach (nint made in waveBanks)
            {
                FAudio.FACTWaveBank_Destroy(made);
            }

            FAudio.FACTAudioEngine_ShutDown(engine);
            FAudio.FACTAudioEngine_Release(engine);
            Free(buffers);
            return null;
        }

        // FACT's 3D reads the speed of sound from the settings' globals, which every XACT project
        // declares; settings without it leave the cues unplaced rather than reading past them.
        byte[]? positioning = null;
        if (FAudio.FACTAudioEngine_GetGlobalVariableIndex(engine, "SpeedOfSound") != FAudio.FACTINDEX_INVALID)
        {
            positioning = new byte[FAudio.F3DAUDIO_HANDLE_BYTESIZE];
            FAudio.FACT3DInitialize(engine, positioning);
        }

        FAudio.FACTAudioEngine_GetFinalMixChannels(engine, out ushort channels);
        // A bank that did not open costs its own sounds only; it is said, and the rest play.
        foreach (string problem in problems)
        {
            Console.Error.WriteLine("TelreLin: sound: " + problem);
        }

        reason = "";
        return new XactAudio(engine, soundBanks, buffers, positioning, Math.Max((ushort)1, channels));
    }

    /// <summary>
    /// The project's files to open: those outside any language folder, and those of
    /// <paramref name="language"/>'s folder (English's when it has none), which stand in for a
    /// file of the same name outside.
    /// </summary>
    internal static IReadOnlyList<string> Chosen(IEnumerable<string> files, string language, IEnumerable<string> languages)
    {
        var known = new HashSet<string>(languages.Append(language).Append(LanguagePack.Fallback), StringComparer.OrdinalIgnoreCase);
        string? Language(string path) => path.Split('/').SkipLast(1).LastOrDefault(known.Contains);
        var all = files.ToList();
        string voices = all.Any(f => string.Equals(Language(f), language, StringComparison.OrdinalIgnoreCase))
            ? language
            : LanguagePack.Fallback;
        var own = all.Where(f => string.Equals(Language(f), voices, StringComparison.OrdinalIgnoreCase)).ToList();
        var named = new HashSet<string>(own.Select(Path.GetFileName)!, StringComparer.OrdinalIgnoreCase);
        return [.. all.Where(f => Language(f) is null && !named.Contains(Path.GetFileName(f))), .. own];
    }

    /// <inheritdoc/>
    public bool IsLoaded(SoundBanks bank) => Holding(bank).Any();

    /// <summary>
    /// The opened sound banks <paramref name="bank"/> names: its own, else each bank whose flag it
    /// carries (a sound may name several banks it can be found in).
    /// </summary>
    private IEnumerable<nint> Holding(SoundBanks bank) => soundBanks.TryGetValue(bank, out nint own)
        ? [own]
        : soundBanks.Where(p => p.Key != 0 && bank.HasFlag(p.Key)).Select(p => p.Value);

    /// <inheritdoc/>
    public ISoundCue? GetCue(SoundBanks bank, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        lock (gate)
        {
            if (disposed)
            {
                return null;
            }

            foreach (nint soundBank in Holding(bank))
            {
                ushort index = FAudio.FACTSoundBank_GetCueIndex(soundBank, name);
                if (index != FAudio.FACTINDEX_INVALID
                    && FAudio.FACTSoundBank_Prepare(soundBank, index, 0, 0, out nint cue) == 0 && cue != 0)
                {
                    return new XactCue(this, cue, name);
                }
            }

            return null;
        }
    }

    /// <inheritdoc/>
    public void SetGlobal(string name, float value)
    {
        ArgumentNullException.ThrowIfNull(name);
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            ushort index = FAudio.FACTAudioEngine_GetGlobalVariableIndex(engine, name);
            if (index != FAudio.FACTINDEX_INVALID)
            {
                FAudio.FACTAudioEngine_SetGlobalVariable(engine, index, value);
            }
        }
    }

    /// <inheritdoc/>
    public void SetVolume(string category, float volume)
    {
        ArgumentNullException.ThrowIfNull(category);
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            ushort index = FAudio.FACTAudioEngine_GetCategory(engine, category);
            if (index != FAudio.FACTINDEX_INVALID)
            {
                FAudio.FACTAudioEngine_SetVolume(engine, index, volume);
            }
        }
    }

    /// <inheritdoc/>
    public void Update()
    {
        lock (gate)
        {
            if (!disposed)
            {
                FAudio.FACTAudioEngine_DoWork(engine);
            }
        }
    }

    /// <summary>Stops every cue, closes the banks and the engine.</summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            // Shutting the engine down destroys the cues and banks it made, so the cues still
            // held answer as stopped from here on.
            FAudio.FACTAudioEngine_ShutDown(engine);
            FAudio.FACTAudioEngine_Release(engine);
            Free(buffers);
        }
    }

    /// <summary>Runs <paramref name="call"/> on a live cue under the engine's lock; false once the engine is gone.</summary>
    internal bool With(Action call)
    {
        lock (gate)
        {
            if (disposed)
            {
                return false;
            }

            call();
            return true;
        }
    }

    /// <summary>Pans <paramref name="cue"/> as heard at <paramref name="listener"/> from <paramref name="emitter"/>.</summary>
    internal unsafe void Position(nint cue, SoundPlace listener, SoundPlace emitter)
    {
        if (positioning is null)
        {
            return;
        }

        // The world is right-handed and F3DAudio left-handed, so Z turns round on the way in
        // (or a sound on the left would be heard on the right).
        static FAudio.F3DAUDIO_VECTOR V(System.Numerics.Vector3 v) => new(v.X, v.Y, -v.Z);
        // F3DAudio wants front and top at right angles, and a place faces along any direction
        // with Y as its up: the top is taken square to the front (Y again when they are parallel).
        static FAudio.F3DAUDIO_VECTOR Top(SoundPlace place)
        {
            var top = place.Up - System.Numerics.Vector3.Dot(place.Up, place.Forward) * place.Forward;
            return V(top.LengthSquared() > 1e-8f ? System.Numerics.Vector3.Normalize(top)
                : System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(place.Forward, System.Numerics.Vector3.UnitX)));
        }

        var ear = new FAudio.F3DAUDIO_LISTENER
        {
            OrientFront = V(listener.Forward), OrientTop = Top(listener), Position = V(listener.Position),
        };
        var source = new FAudio.F3DAUDIO_EMITTER
        {
            OrientFront = V(emitter.Forward), OrientTop = Top(emitter), Position = V(emitter.Position),
            ChannelCount = 1, CurveDistanceScaler = 1f, DopplerScaler = 1f,
        };
        float* matrix = stackalloc float[channels];
        var settings = new FAudio.F3DAUDIO_DSP_SETTINGS
        {
            pMatrixCoefficients = (nint)matrix, SrcChannelCount = 1, DstChannelCount = channels,
        };
        FAudio.FACT3DCalculate(positioning, ref ear, ref source, ref settings);
        FAudio.FACT3DApply(ref settings, cue);
    }

    /// <summary>A native copy of <paramref name="bytes"/>, which FACT reads for as long as the engine lives.</summary>
    private static unsafe nint Copy(byte[] bytes, List<nint> buffers)
    {
        nint copy = (nint)NativeMemory.Alloc((nuint)Math.Max(1, bytes.Length));
        bytes.CopyTo(new Span<byte>((void*)copy, bytes.Length));
        buffers.Add(copy);
        return copy;
    }

    private static unsafe void Free(List<nint> buffers)
    {
        foreach (nint buffer in buffers)
        {
            NativeMemory.Free((void*)buffer);
        }

        buffers.Clear();
    }
}
