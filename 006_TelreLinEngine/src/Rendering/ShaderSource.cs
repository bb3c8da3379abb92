using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelreLin.Content;
using TelreLin.Content.Effects;
using TelreLin.Content.Xna;

namespace TelreLin.Engine.Rendering;

/// <summary>One effect, loaded and analysed exactly once. Immutable; safe to share
/// between every material that uses it and between threads.</summary>
public sealed record ShaderProgram(string Name, byte[] Bytecode, IReadOnlyList<string> SharedParameters);

/// <summary>
/// Loads, patches and caches the game's effect bytecode, and owns the one
/// place that knows which shaders must be skipped.
/// <para>
/// <see cref="ownFna3d"/> marks a process that owns FNA3D itself; it loads the
/// known-broken effects too.
/// </para>
/// </summary>
public sealed class ShaderSource
{
    /// <summary>Content directory (relative to the content root).</summary>
    public const string Directory = "Shaders";

    /// <summary>
    /// Effects that cannot be loaded, with the fault. A process that owns FNA3D
    /// ignores this table and loads them for real.
    /// </summary>
    public static readonly FrozenDictionary<string, string> KnownBroken =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ArcaneEffect"] = "heap corruption in MOJOSHADER_parse (OM-62)",
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    readonly ContentLoader loader;
    readonly bool ownFna3d;
    /// <summary>
    /// Each key holds a Lazy, so concurrent Get calls for one name run Load only once. If GetOrAdd
    /// builds extra Lazy instances in a race, only the stored one is ever evaluated.
    /// </summary>
    readonly ConcurrentDictionary<string, Lazy<ShaderProgram?>> cache = new(StringComparer.OrdinalIgnoreCase);

    public ShaderSource(ContentLoader loader, bool ownFna3d = false)
    {
        ArgumentNullException.ThrowIfNull(loader);

        this.loader = loader;
        this.ownFna3d = ownFna3d;
        // Strips the "Shaders/" prefix and the ".xnb" extension, so "Shaders/Fx/Water.xnb" becomes
        // "Fx/Water". This assumes ListFiles returns paths that start with the directory and a
        // separator.
        Names = loader.Files.ListFiles(Directory, true)
            .Where(p => p.EndsWith(".xnb", StringComparison.OrdinalIgnoreCase))
            .Select(p => p[(Directory.Length + 1)..^4])
            .ToArray();
    }

    /// <summary>Every effect file, relative to <see cref="Directory"/> and without extension.</summary>
    public IReadOnlyList<string> Names { get; }

    /// <summary>True when <paramref name="name"/> is not loaded here: the known-broken
    /// shaders are skipped unless this process owns FNA3D.</summary>
    public bool Skips(string name) => !ownFna3d && KnownBroken.ContainsKey(Path.GetFileName(Normalize(name)));

    /// <summary>The loaded program for <paramref name="name"/>; later calls are free.</summary>
    public ShaderProgram Get(string name)
    {
        var key = Normalize(name);
        // Checked before the cache, so a skipped effect never gets a slot. Only the file name is
        // matched, so a listed effect is caught in any subdirectory.
        if (!ownFna3d && KnownBroken.TryGetValue(Path.GetFileName(key), out var reason))
            throw new KnownBrokenEffectException($"effect {key} is not loaded: {reason}");

        var slot = cache.GetOrAdd(key, k => new Lazy<ShaderProgram?>(() => Load(k)));
        // The removal matches key and slot together. It drops only this failed Lazy, never a newer
        // one another caller stored meanwhile.
        try
        {
            // Load either returns a program or throws, so the value here is never null.
            return slot.Value!;
        }
        catch
        {
            // A bad file must not poison its shader for good, and Lazy
            // caches the exception rather than re-running it.
            cache.TryRemove(new KeyValuePair<string, Lazy<ShaderProgram?>>(key, slot));
            throw;
        }
    }

    /// <summary>The bytecode of <paramref name="name"/>'s loaded program; later calls are free.</summary>
    public byte[] Bytecode(string name) => Get(name).Bytecode;

    /// <summary>Canonical key: relative path, no extension, forward slashes.</summary>
    public static string Normalize(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        var normalized = ContentFileSystem.Normalize(name)
                         ?? throw new ArgumentException($"invalid effect name \"{name}\"", nameof(name));
        // Drops a leading "Shaders/", so "Shaders/Fx/Water" and "Fx/Water" map to the same cache
        // key.
        return normalized.StartsWith(Directory + '/', StringComparison.OrdinalIgnoreCase)
            ? normalized[(Directory.Length + 1)..]
            : normalized;
    }

    ShaderProgram Load(string key)
    {
        var full = Directory + '/' + key;
        // Checked up front so a missing file surfaces as FileNotFoundException carrying the full
        // path.
        if (!loader.Files.Exists(full + ".xnb"))
            throw new FileNotFoundException($"no effect {full}", full);

        var root = loader.Load(full).Root;
        if (root is not EffectContent effect)
            throw new InvalidDataException($"{full} is not an effect");

        try
        {
            // The shared parameter names come from the patched bytecode, so the list matches the
            // program that is actually stored.
            var bytecode = EffectPatcher.Patch(effect.Bytecode).Bytecode;

            // Names of the shared parameters, read from the patched bytecode.
            var shared = Fx2Effect.Parse(bytecode).Parameters
                .Where(p => p.IsShared).Select(p => p.Name).ToArray();

            return new ShaderProgram(key, bytecode, shared);
        }
        catch (InvalidDataException e)
        {
            // Rewraps the error to prefix the effect path and keeps the original as the inner
            // exception.
            throw new InvalidDataException($"{full}: {e.Message}", e);
        }
    }
}

/// <summary>
/// An effect deliberately not loaded because <see cref="ShaderSource.KnownBroken"/>
/// lists it; processes that own FNA3D load them for real.
/// </summary>
public sealed class KnownBrokenEffectException : NotSupportedException
{
    public KnownBrokenEffectException(string message) : base(message)
    {
    }
}

/// <summary>One instance of an effect, bound to a <see cref="GlobalEffectBinding"/>
/// over a private parameter set. The owner disposes it.</summary>
public sealed class GameEffect : IDisposable
{
    public GameEffect(ShaderProgram program, Microsoft.Xna.Framework.Graphics.Effect effect)
    {
        Name = program.Name;
        Effect = effect;
        Globals = new GlobalEffectBinding(new FnaEffectParameters(effect), program.SharedParameters);
    }

    public string Name { get; }
    public Microsoft.Xna.Framework.Graphics.Effect Effect { get; }
    public GlobalEffectBinding Globals { get; }

    public void Dispose() => Effect.Dispose();
}
