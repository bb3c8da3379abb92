namespace TelreLin.Game.Play;

/// <summary>
/// The kinds of command for an effect.
/// </summary>
public enum EffectCommandKind : byte
{
    /// <summary>Start an effect.</summary>
    Start,

    /// <summary>Move a playing effect.</summary>
    Move,

    /// <summary>Stop an effect.</summary>
    Stop,

    /// <summary>A particle effect.</summary>
    Particle,
}
