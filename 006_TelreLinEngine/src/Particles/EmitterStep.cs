using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Particles;

/// <summary>
/// One emitter update: the frame's time, the running totals, and the
/// effect's timeline position and placement, now and one step before.
/// </summary>
public readonly record struct EmitterStep(
    float Dt,
    float PreviousTotal,
    float Total,
    float Timeline,
    float PreviousTimeline,
    Matrix Transform,
    Matrix PreviousTransform)
{
    /// <summary>
    /// Gets the effect's velocity over the step, from the move of its placement.
    /// </summary>
    public Vector3 EffectVelocity => (Transform.Translation - PreviousTransform.Translation) / Dt;
}
