namespace TelreLin.Gameplay.Animation;

/// <summary>Governs <see cref="AnimationController"/> special event notification for <see cref="Model.Clock"/>.</summary>
[Flags]
public enum ClockEvents
{
    /// <summary>
    /// None is zero, and every other member takes one bit, so events combine and can be tested with
    /// a bitwise AND.
    /// </summary>
    None = 0,

    /// <summary>Issued for Looped=true animations.</summary>
    Looped = 1 << 0,

    /// <summary>Issued for CrossfadeIn=false animations when they finish.</summary>
    /// <remarks>Any clip with CrossfadeIn=false will issue an event when it starts crossfading to the next clip.</remarks>
    CrossfadeFinished = 1 << 1
}
