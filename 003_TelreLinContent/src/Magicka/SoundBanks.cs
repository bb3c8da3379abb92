namespace TelreLin.Content.Magicka;

/// <summary>
/// The sound banks a cue is looked up in, by the names dialog files and scripts write them in
/// ("music/theme") and as the number template files store. A cue's banks combine as flags;
/// <see cref="Default"/>, no bank named, leaves the choice to the player of the cue.
/// </summary>
[Flags]
public enum SoundBanks
{
    Default = 0,
    Music = 1 << 0,
    GUI = 1 << 1,
    Characters = 1 << 2,
    Weapons = 1 << 3,
    Life = 1 << 4,
    Foley = 1 << 5,
    Materials = 1 << 6,
    Levels = 1 << 7,
    Misc = 1 << 8,
}
