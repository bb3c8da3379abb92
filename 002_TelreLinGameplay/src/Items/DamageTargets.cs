namespace TelreLin.Gameplay.Items;

[Flags]
public enum DamageTargets : byte
{
    Target = 0, /* was not provided in XNB file, meaning the original game never dealt damage */
    Friendly = 1 << 0,
    Enemy = 1 << 1,
    NonCharacters = 1 << 2,
    /// <summary>
    /// All is 0xFF, every bit, so it also matches flags beyond NonCharacters.
    /// </summary>
    All = 0xFF
}
