using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TelreLin.Content;
using TelreLin.Content.Magicka;

namespace TelreLin.Engine.Audio;

/// <summary>
/// The names the game's sound list (<c>Audio/SoundList</c>) assigns its cues: a sound
/// named anywhere in the content resolves here to the sound bank that holds it and its
/// cue there.
/// </summary>
/// <remarks>
/// Each entry of the list is written <c>Bank/cue</c>, the form the content uses for a
/// sound with its bank, the bank being a <see cref="SoundBanks"/> name. The list is either
/// a list of such entries, each naming its own cue, or a dictionary from a name to such
/// an entry, or from a cue to its bank (a bank's name, or its <see cref="SoundBanks"/> flags).
/// Names compare without regard to case, as cue names do.
/// </remarks>
public sealed class SoundNames
{
    /// <summary>The asset the list is read from.</summary>
    public const string Asset = "Audio/SoundList";

    private readonly Dictionary<string, (SoundBanks Bank, string Cue)> sounds;

    private SoundNames(Dictionary<string, (SoundBanks Bank, string Cue)> sounds) => this.sounds = sounds;

    /// <summary>
    /// Reads the sound list through <paramref name="loader"/>.
    /// </summary>
    /// <exception cref="InvalidDataException">The asset is no sound list, or an entry names no bank.</exception>
    public static SoundNames Load(ContentLoader loader)
    {
        ArgumentNullException.ThrowIfNull(loader);
        return From(loader.Load(Asset).Root);
    }

    /// <summary>
    /// The names of a sound list as its asset reads: a list of <c>Bank/cue</c> entries, or a
    /// dictionary from names to them.
    /// </summary>
    /// <exception cref="InvalidDataException">It is neither, or an entry names no bank or no cue.</exception>
    public static SoundNames From(object? list)
    {
        var sounds = new Dictionary<string, (SoundBanks Bank, string Cue)>(StringComparer.OrdinalIgnoreCase);
        switch (list)
        {
            // A dictionary is enumerable too, so it is tried first.
            case IEnumerable<KeyValuePair<string, object?>> named:
                foreach ((string name, object? entry) in named)
                {
                    // The value is the bank and cue, or the bank alone (its name or its flags), the
                    // name then being the cue.
                    sounds[name] = entry switch
                    {
                        string text when text.Contains('/') => Entry(text),
                        string bank => Entry(bank + "/" + name),
                        int flags when flags != 0 && (flags & ~Enum.GetValues<SoundBanks>().Sum(b => (int)b)) == 0
                            => ((SoundBanks)flags, name),
                        _ => throw new InvalidDataException($"{Asset}: the sound {name} names no bank"),
                    };
                }

                break;
            case IEnumerable<string> entries:
                foreach (string entry in entries)
                {
                    var sound = Entry(entry);
                    // A cue listed twice keeps the bank listed last.
                    sounds[sound.Cue] = sound;
                }

                break;
            default:
                throw new InvalidDataException($"{Asset} is not a sound list ({list?.GetType().Name ?? "nothing"})");
        }

        return new SoundNames(sounds);
    }

    /// <summary>
    /// The bank and cue that <paramref name="name"/> stands for; false when the list does not name it.
    /// </summary>
    public bool TryFind(string name, out (SoundBanks Bank, string Cue) sound)
    {
        ArgumentNullException.ThrowIfNull(name);
        return sounds.TryGetValue(name, out sound);
    }

    /// <summary>One entry, <c>Bank/cue</c>.</summary>
    private static (SoundBanks Bank, string Cue) Entry(string? entry)
    {
        string[] parts = entry?.Split('/') ?? [];
        // Only a bank's name counts: TryParse alone would also take a number for one.
        if (parts.Length != 2 || parts[1].Length == 0
            || !Enum.GetNames<SoundBanks>().Contains(parts[0], StringComparer.OrdinalIgnoreCase)
            || !Enum.TryParse(parts[0], ignoreCase: true, out SoundBanks bank))
        {
            throw new InvalidDataException($"{Asset}: \"{entry}\" is not a bank and a cue");
        }

        return (bank, parts[1]);
    }
}
