namespace TelreLin.Gameplay.Characters;

/// <summary>
/// The sound bank masks a character's own sounds are looked up in (a <see cref="Animation.SoundCue"/>'s
/// Banks), named for what the sound belongs to; the values are the bank bits the rest of the
/// gameplay uses (spells 16, characters 32, weapons 128, additional 512).
/// </summary>
public static class AudibleRegion
{
    /// <summary>Sounds of the character's body, heard wherever it stands: the characters bank.</summary>
    public const int Audible = 32;

    /// <summary>Spell sounds cast into the playing area: the spells bank.</summary>
    public const int PlayingArea = 16;

    /// <summary>Sounds a held item raises where it was triggered: the weapons bank.</summary>
    public const int TriggeredAreas = 128;

    /// <summary>Announcements meant for everyone: the spells bank and the additional one.</summary>
    public const int Everywhere = PlayingArea | 512;
}
