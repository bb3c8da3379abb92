using System.Numerics;
using TelreLin.Gameplay.Animation;

namespace TelreLin.Gameplay.Spells;

/// <summary>
/// A blast going off, for the look of it (see <see cref="Blasts"/>): one per element of a plain
/// blast, or one for the whole mix of an arcane or life burst.
/// </summary>
/// <param name="Element">The element or elements that went off.</param>
/// <param name="Position">The detonation point.</param>
/// <param name="Radius">How far the blast reaches.</param>
/// <param name="Magnitude">How strong it is, the largest magnitude of its damage.</param>
/// <param name="Ground">Whether it ran along the ground (<see cref="Blasts.Ground"/>).</param>
/// <param name="Arcane">Whether it is an arcane or life burst, one cue for the whole mix.</param>
/// <param name="Reach">
/// How far it got in each of the <see cref="Blasts.Directions"/> compass directions, as shares of
/// <paramref name="Radius"/> (see <see cref="Blasts.Reach"/>).
/// </param>
public sealed record BlastCue(
    Elements Element,
    Vector3 Position,
    float Radius,
    float Magnitude,
    bool Ground,
    bool Arcane,
    IReadOnlyList<float> Reach) : AnimationCue;
