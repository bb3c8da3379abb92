namespace TelreLin.Gameplay.Animation;

/// <summary>Defines how certain <see cref="AnimationController"> sounds</see> with the same name are played when issued simultaneously.</summary>
public static class SoundBank
{
    /// <summary>
    /// Each bank is a single bit, so banks combine with bitwise OR.
    /// </summary>
    public const int UI = 1 << 3;
    public const int Spells = 1 << 4;
    public const int Characters = 1 << 5;
    public const int Weapons = 1 << 7;
    public const int Misc = 1 << 8;
    public const int Additional = 1 << 9;
}
