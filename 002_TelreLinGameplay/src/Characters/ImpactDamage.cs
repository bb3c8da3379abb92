using System;

using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Characters;

/// <summary>
/// Shared knock-down damage for projectiles and physics impacts.
/// </summary>
public static class ImpactDamage
{
    /// <summary>
    /// Amount uses its own literals (100, 10, 2.7) and For compares against 50 and 100 directly, so
    /// these constants do not feed those calculations.
    /// </summary>
    public const float Threshold = 50f;
    public const float KnockdownThreshold = 100f;
    public const float Exponent = 2.7f;
    public const Elements Element = Elements.Earth;
    public const float Magnitude = 1f;

    /// <summary>
    /// Damage for an impact speed in m/s.
    /// </summary>
    public static float Amount(float speed)
    {
        // Pow of a negative base with exponent 2.7 gives NaN, so non-positive speeds are cut off
        // here; NaN and infinite speeds also give zero.
        if (speed <= 0f || !float.IsFinite(speed))
        {
            return 0f;
        }

        // Speed 10 gives 100, speed 8 about 55, speed 12 about 164.
        return 100f * MathF.Pow(speed / 10f, 2.7f);
    }

    /// <summary>
    /// Non-null when an impact is strong enough to damage; the bool is whether it also knocks down.
    /// </summary>
    public static (float Amount, bool KnockDown)? For(float speed)
    {
        float amount = Amount(speed);
        // Both tests are strict: speed 10 yields exactly 100, which damages but does not knock
        // down; below about 7.7 m/s the result is null.
        return amount > 50f ? (amount, amount > 100f) : null;
    }
}
