using System.Collections.Generic;
using TelreLin.Content.Magicka;

namespace TelreLin.Content.Levels;

/// <summary>
/// One spoken line of a dialog: its text key and arguments, the sound to play and the animation to
/// show, and how long it stays up.
/// </summary>
public sealed record DialogLine(
    string Key,
    IReadOnlyList<string> Arguments,
    SoundBanks Bank,
    string Sound,
    Animation Animation,
    float Ttl)
{
    /// <summary>
    /// The constructor argument and the init accessor, which a with-expression uses, both pass the
    /// list through ReadOnly.List.
    /// </summary>
    private readonly IReadOnlyList<string> arguments = ReadOnly.List(Arguments);

    public IReadOnlyList<string> Arguments
    {
        get => arguments;
        init => arguments = ReadOnly.List(value);
    }
}
