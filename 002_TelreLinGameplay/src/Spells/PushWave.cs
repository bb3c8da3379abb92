namespace TelreLin.Gameplay.Spells;

/// <summary>
/// Radius 10, duration 0.25: at 0.125s the wave covers 6.25.
/// </summary>
public sealed record PushWave(float Strength, float HalfAngle, float Radius, float Duration)
{
    public const float Magnitude = 1.5f;

    /// <summary>How far the wave has reached after the given time — a quarter
    /// of its radius at once, the rest growing in over its duration.</summary>
    public float CoveredRadius(float elapsed) =>
        Radius * (0.25f + 0.75f * Math.Clamp(elapsed / Duration, 0f, 1f));
}

/// <summary>How a Push cast becomes a wave — pure, same inputs, same waves.</summary>
public static class PushRules
{
    /// <summary>
    /// Only Force and Area casts push; any other cast gives no wave. Force is a 30° half-angle
    /// cone; Area's half-angle covers every direction. Strength at spell power 1 is 550.
    /// </summary>
    public static PushWave? For(CastType cast, float spellPower, float additionalRadius) => cast switch
    {
        CastType.Force => new(Strength(spellPower), float.Pi / 6f, 10, 0.25f),   // beam
        CastType.Area => new(Strength(spellPower), float.Tau, 3.5f + additionalRadius, 0.25f),  // ring
        _ => null,
    };

    /// <summary>Launch elevation for a Vortex cast — steeper for stronger ones.</summary>
    public static float LaunchElevation(float spellPower) =>
        float.Pi / 18f + spellPower * 0.1f * float.Pi / 8f;

    /// <summary>The strength of the push, growing with spell power.</summary>
    private static float Strength(float spellPower) => 50f + 500f * spellPower;
}
