using System;
using System.Collections.Generic;
using TelreLin.Gameplay.Animation;

namespace TelreLin.Gameplay.Characters;

/// <summary>
/// The bestiary: the nonplayer types characters are spawned from by asset path. Each type holds
/// its template (<see cref="CharacterTemplate"/>) and the animation catalog the renderer uses,
/// and a path no animations were registered for draws with none until some are.
/// </summary>
public sealed class Bestiary : IBestiary
{
    // Keyed without case: a level file that spells an asset path in any casing still resolves.
    private readonly Dictionary<string, (CharacterTemplate Template, CharacterAnimations? Animations)> known =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Registers a type under its asset path, replacing any earlier registration.
    /// </summary>
    public Bestiary Add(string asset, CharacterTemplate template, CharacterAnimations? animations = null)
    {
        // A null or empty path is rejected, so no type can sit under an empty key.
        ArgumentException.ThrowIfNullOrEmpty(asset);
        ArgumentNullException.ThrowIfNull(template);
        // The indexer overwrites, so a later registration for the same path, in any casing,
        // replaces the earlier one.
        this.known[asset] = (template, animations);
        return this;
    }

    /// <summary>
    /// The template and animation catalog registered for this asset, if any.
    /// </summary>
    public (CharacterTemplate Template, CharacterAnimations? Animations)? Find(string asset)
        => this.known.TryGetValue(asset, out var found) ? found : null;
}
