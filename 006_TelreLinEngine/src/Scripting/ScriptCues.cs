using System.IO;
using TelreLin.Content.Magicka;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Reads the sound cues the scripts name, as <c>"cue"</c> or <c>"bank/cue"</c>.
/// </summary>
public static class ScriptCues
{
    /// <summary>
    /// The bank and the cue of <paramref name="text"/>: <c>"music/theme"</c> gives the bank
    /// <c>music</c> and the cue <c>theme</c>, while a cue alone stays in
    /// <paramref name="bank"/>. Both are lower-cased, as the sound banks name them.
    /// </summary>
    /// <param name="text">The attribute's value.</param>
    /// <param name="bank">The bank of a cue that names none.</param>
    /// <param name="element">The script element, named in the error.</param>
    /// <exception cref="InvalidDataException">The text has more than one '/', or names no bank known.</exception>
    public static (SoundBanks Bank, string Cue) Read(string text, SoundBanks bank, string element)
    {
        ArgumentNullException.ThrowIfNull(text);
        string[] parts = text.ToLowerInvariant().Split('/');
        return parts.Length switch
        {
            1 => (bank, parts[0]),
            // The bank's name must be one of the banks; "Music" and "music" are the same.
            2 when Enum.TryParse(parts[0], ignoreCase: true, out SoundBanks named) => (named, parts[1]),
            _ => throw new InvalidDataException($"<{element} cue=\"{text}\">: expected [bank/]cue"),
        };
    }
}
