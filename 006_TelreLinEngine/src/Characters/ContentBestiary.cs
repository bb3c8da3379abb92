using System;
using System.Collections.Generic;
using TelreLin.Content;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;

namespace TelreLin.Engine.Characters;

/// <summary>
/// The character templates the content directory declares, resolved on first
/// reference - the <see cref="IBestiary"/> behind spawning.
///
/// <para>
/// A definition missing or unreadable is a rejection to see, not a crash to take:
/// a request naming it is received and nothing appears.
/// </para>
/// </summary>
public sealed class ContentBestiary : IBestiary
{
    /// <summary>Resolved templates keyed by asset path, failures included.</summary>
    private readonly Dictionary<string, (CharacterTemplate Template,
        CharacterAnimations Animations)?> known = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads and resolves template documents on first reference.</summary>
    private readonly TemplateLibrary library;

    /// <summary>A bestiary reading templates from this library.</summary>
    public ContentBestiary(TemplateLibrary library)
    {
        this.library = library ?? throw new ArgumentNullException(nameof(library));
    }

    /// <inheritdoc />
    public (CharacterTemplate Template, CharacterAnimations Animations)? Find(string asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // Failures are cached as null too, so a missing or broken asset is read once, not on every
        // request. Keys ignore case, so differently cased paths share one entry.
        if (!known.TryGetValue(asset, out var resolved))
        {
            resolved = Load(asset);
            known[asset] = resolved;
        }
        return resolved;
    }

    /// <summary>
    /// The definition under this asset, composed - its equipment resolved against
    /// its own package - or <see langword="null"/> when there is none a character
    /// template could be composed from.
    /// </summary>
    private (CharacterTemplate Template, CharacterAnimations Animations)? Load(string asset)
    {
        // Checking existence first lets a missing file return null without going through a
        // throwing load.
        if (!library.Loader.Files.Exists(asset + ".xnb"))
        {
            return null;
        }
        try
        {
            // A document whose root is some other content type is not a character and yields null.
            if (library.Loader.Load(asset).Root is not CharacterTemplateContent content)
            {
                return null;
            }
            return (library.Character(asset), CharacterAnimationSets.From(
                library.Loader, asset, content));
        }
        catch (Exception ex) when (ex is System.IO.InvalidDataException
            or System.IO.IOException)
        {
            // Only data and IO errors become a silent null; any other exception propagates to the
            // caller uncached.
            return null;
        }
    }
}
