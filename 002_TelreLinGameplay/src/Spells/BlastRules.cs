namespace TelreLin.Gameplay.Spells;

/// <summary>
/// The numbers of a blast (see <see cref="Blasts"/>): how its damage falls off with distance and
/// how hard it shakes the camera.
/// </summary>
public static class BlastRules
{
    /// <summary>The share of the damage left at the very edge of a blast.</summary>
    public const float EdgeShare = 0.25f;

    /// <summary>The weakest shake of a full blast, so even a small one is felt.</summary>
    public const float LeastShake = 0.25f;

    /// <summary>The strongest shake of a full blast, that of a ground blast.</summary>
    public const float MostShake = 2f;

    /// <summary>
    /// The share of the damage a body takes <paramref name="distance"/> from the detonation: all
    /// of it at the centre, falling in a straight line to <see cref="EdgeShare"/> at
    /// <paramref name="radius"/>. A blast of no radius strikes only at its centre, at full strength.
    /// </summary>
    /// <param name="distance">How far the body's surface is from the detonation, not negative.</param>
    /// <param name="radius">The radius of the blast.</param>
    /// <returns>The share, from <see cref="EdgeShare"/> to 1.</returns>
    public static float Falloff(float distance, float radius)
    {
        if (!(radius > 0f))
        {
            return 1f;
        }

        // Radius 6 and a body 3 away gives 1 - 0.5 × 0.75 = 0.625.
        return 1f - Math.Clamp(distance / radius, 0f, 1f) * (1f - EdgeShare);
    }

    /// <summary>
    /// How hard a full blast shakes the camera: a tenth of a unit per metre of radius, between
    /// <see cref="LeastShake"/> and <see cref="MostShake"/>; a blast of radius 10 shakes at 1.
    /// </summary>
    /// <param name="radius">The radius of the blast.</param>
    /// <returns>The shake's magnitude.</returns>
    public static float FullShake(float radius) => Math.Clamp(radius * 0.1f, LeastShake, MostShake);
}
