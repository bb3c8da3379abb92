using System.Numerics;
using TelreLin.Gameplay.Animation;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
///     A lightning bolt drawn from <see cref="From" /> to <see cref="To" /> in <see cref="Colour" /> for
///     <see cref="Life" /> seconds; a <see cref="Faded" /> bolt struck nothing and fades out.
/// </summary>
public sealed record LightningCue(Vector3 From, Vector3 To, bool Faded, Vector3 Colour, float Life = LightningCue.Short)
    : AnimationCue
{
    /// <summary>A short bolt, <c>0.25f</c>.</summary>
    public const float Short = 0.25f;

    /// <summary>A bolt that struck a target, <c>0.4f</c>.</summary>
    public const float Targeted = 0.4f;

    /// <summary>A bolt from the sky, <c>1</c>.</summary>
    public const float FromTheSky = 1f;
}
