namespace TelreLin.Content.Magicka;

/// <summary>
/// The sound banks a cue is looked up in, by the names dialog files and scripts write them in
/// ("music/theme") and as the number template files store. A cue's banks combine as flags;
/// <see cref="Default"/>, no bank named, leaves the choice to the player of the cue.
/// </summary>
/// <remarks>
/// The numbers are Gameplay's <c>SoundBank</c> bits (GUI is its UI), since templates and the
/// animation cues carry those and are cast to this enum; the banks Gameplay does not name take
/// bits it leaves free.
/// </remarks>
[Flags]
public enum SoundBanks
{
    Default = 0,
    Music = 1 << 0,
    Life = 1 << 1,
    Foley = 1 << 2,
    GUI = 1 << 3,
    Spells = 1 << 4,
    Characters = 1 << 5,
    Materials = 1 << 6,
    Weapons = 1 << 7,
    Misc = 1 << 8,
    Additional = 1 << 9,
    Levels = 1 << 10,
}
