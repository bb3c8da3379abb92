using System.Numerics;

namespace TelreLin.Gameplay.Animation;

/// <summary>
/// Something a clip wants done at a moment.
/// </summary>
public abstract record AnimationCue;

/// <summary>
/// A sound to play at a point.
/// </summary>
/// <param name="Cue">Sound cue name.</param>
/// <param name="Banks">Eligible sound bank mask.</param>
/// <param name="Position">Initial sound position.</param>
/// <param name="Facing">Initial sound facing.</param>
/// <param name="Magnitude">Content-side loudness, or <see langword="null"/>.</param>
/// <seealso cref="AnimationCue"/>
public sealed record SoundCue(string Cue, int Banks, Vector3 Position, Vector3 Facing, float? Magnitude = null) : AnimationCue
{
    /// <summary>
    /// Gets whether the sound should track its animated joint.
    /// </summary>
    public bool Follow { get; init; }
}
