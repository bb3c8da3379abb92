using System.Numerics;

namespace TelreLin.Engine.Audio;

/// <summary>
/// Where and how a sound is heard from.
///
/// Everything is expressed as plain vectors so that the <see cref="IAudioBackend"/>
/// can convert to whatever its native type is.
/// </summary>
public readonly record struct SoundPlace(Vector3 Position, Vector3 Forward, Vector3 Up)
{
    /// <summary>
    /// Heard from a point, looking along a direction,
    /// with up being the Y axis.
    /// A direction too short to normalize looks along negative Z instead.
    /// </summary>
    public static SoundPlace At(Vector3 position, Vector3 forward)
    {
        // A squared length at or below 1e-8 is a length at or below 1e-4; the negated test also
        // treats NaN components as degenerate.
        bool degenerate = !(forward.LengthSquared() > 1e-8f);
        return new SoundPlace(
            position,
            degenerate ? -Vector3.UnitZ : Vector3.Normalize(forward),
            Vector3.UnitY
        );
    }
}
