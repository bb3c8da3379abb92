using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TelreLin.Content.Particles;

/// <summary>
/// The loaded visual-effect set, read from the loose <c>Effects/*.xml</c> files.
/// </summary>
public sealed class EffectLibrary
{
    private const string EffectsDirectory = "Effects";
    private const string Extension = ".xml";

    private readonly FrozenDictionary<int, VisualEffectContent> effects;

    private EffectLibrary(FrozenDictionary<int, VisualEffectContent> effects) => this.effects = effects;

    /// <summary>Gets the number of loaded effects.</summary>
    public int Count => effects.Count;

    /// <summary>Gets the loaded effects, in no particular order.</summary>
    public IEnumerable<VisualEffectContent> Effects => effects.Values;

    /// <summary>
    /// Computes the effect ID for a file name: the engine's lower-cased name hash.
    /// </summary>
    public static int Id(string name) => LegacyStringHash.Lower(name);

    /// <summary>Loads every visual effect in the content set.</summary>
    /// <exception cref="InvalidDataException">A file is malformed, or two files map to the same ID.</exception>
    public static EffectLibrary Load(ContentFileSystem files)
    {
        ArgumentNullException.ThrowIfNull(files);
        Dictionary<int, VisualEffectContent> effects = [];
        Dictionary<int, string> sources = [];
        // The extension match ignores case, so ".XML" files are loaded too.
        foreach (string path in files.ListFiles(EffectsDirectory, true).Where(p => p.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)))
        {
            // Only the bare file name feeds the ID. Files with the same name in different folders,
            // or names that differ only in case, get the same ID.
            int id = Id(Path.GetFileNameWithoutExtension(path));
            // The duplicate check uses the path map so the error can name the first file.
            // Different names with the same hash are also rejected.
            if (sources.TryGetValue(id, out string? first))
            {
                throw new InvalidDataException($"{path}: an effect with the same name was already loaded from {first}");
            }
            sources[id] = path;
            effects[id] = Read(files, path);
        }
        // An empty folder gives an empty library with Count 0.
        return new EffectLibrary(effects.ToFrozenDictionary());
    }

    /// <summary>Gets the effect with the given ID.</summary>
    /// <exception cref="KeyNotFoundException"><paramref name="id"/> names no loaded effect.</exception>
    public VisualEffectContent Get(int id) =>
        effects.TryGetValue(id, out VisualEffectContent? effect) ? effect : throw new KeyNotFoundException($"no visual effect with ID {id}");

    /// <summary>Tries to get the effect with the given ID.</summary>
    public bool TryGet(int id, out VisualEffectContent? effect) => effects.TryGetValue(id, out effect);

    /// <summary>Tries to get the effect with the given file name.</summary>
    public bool TryGet(string name, out VisualEffectContent? effect) => TryGet(Id(name), out effect);

    private static VisualEffectContent Read(ContentFileSystem files, string path)
    {
        // Only InvalidDataException is rewrapped to add the path; other exceptions pass through
        // unchanged.
        try
        {
            using MemoryStream stream = new(files.ReadAllBytes(path));
            return VisualEffectReader.Read(stream);
        }
        catch (InvalidDataException ex)
        {
            throw new InvalidDataException($"{path}: {ex.Message}", ex);
        }
    }
}
