using System;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Spells;

namespace TelreLin.Gameplay.Animation.Actions;

/// <summary>
/// Makes the owner ethereal, or fades it to <see cref="Alpha"/>.
/// </summary>
public sealed class Ethereal : AnimationAction
{
    public Ethereal(float start, float end, bool ethereal, float alpha, float speed)
        : base(start, end)
    {
        IsEthereal = ethereal;
        Alpha = Finite(alpha, nameof(alpha));
        // Written as "not >= 0" so that NaN fails along with negative speeds.
        if (!(Finite(speed, nameof(speed)) >= 0))
        {
            throw new ArgumentOutOfRangeException(nameof(speed), speed, "must not be negative");
        }
        Speed = speed;
    }

    public bool IsEthereal { get; }

    public float Alpha { get; }

    public float Speed { get; }

    public override void Run(Character owner, bool first)
    {
        if (first)
        {
            // A zero speed sets the alpha at once and ignores IsEthereal; only a fade uses it.
            if (Speed == 0)
            {
                owner.EtherealAlpha = Alpha;
            }
            else
            {
                owner.Ethereal(IsEthereal, Alpha, Speed);
            }
        }
    }
}

/// <summary>
/// Makes the owner invisible,
/// or hides it outright with <see cref="NoEffect"/>,
/// until the action stops.
/// </summary>
public sealed class Invisible : AnimationAction
{
    public Invisible(float start, float end, bool noEffect)
        : base(start, end)
    {
        NoEffect = noEffect;
    }

    /// <summary>
    /// Whether the owner is hidden outright
    /// rather than made invisible.
    /// </summary>
    public bool NoEffect { get; }

    public override void Run(Character owner, bool first)
    {
        if (first)
        {
            if (NoEffect)
            {
                owner.IsHidden = true;
            }
            else
            {
                // float.MaxValue keeps the owner invisible for as long as the action lasts; Stop
                // sets it back to zero.
                owner.SetInvisible(float.MaxValue);
            }
        }
    }

    public override void Stop(Character owner)
    {
        // Stop undoes the same form that Run chose, since NoEffect never changes.
        if (NoEffect)
        {
            owner.IsHidden = false;
        }
        else
        {
            owner.SetInvisible(0);
        }
    }
}

/// <summary>
/// Makes its owner immortal:
/// it cannot take damage.
///
/// With <see cref="Collide"/> left off,
/// it also ignores collisions for <see cref="PassThroughTime"/>.
/// Stopping the action ends the immortality,
/// but not the ignoring of collisions.
/// </summary>
public sealed class Immortal : AnimationAction
{
    /// <summary>
    /// The immortal time set each time the action runs.
    /// </summary>
    public const float Time = 3;

    /// <summary>
    /// How long collisions are ignored.
    /// </summary>
    public const float PassThroughTime = 0.15f;

    public Immortal(float start, float end, bool collide)
        : base(start, end)
    {
        Collide = collide;
    }

    /// <summary>
    /// Whether the owner still collides
    /// with what hits it.
    /// </summary>
    public bool Collide { get; }

    public override void Run(Character owner, bool first)
    {
        // Not limited to the first run: every run resets the immortal time to 3, so it cannot run
        // out while the action holds.
        owner.SetImmortalTime(Time);
        if (!Collide)
        {
            // Also refreshed on every run. Stop leaves it alone, so collisions stay ignored for up
            // to 0.15 seconds after the last run.
            owner.IgnoreCollisions(PassThroughTime);
        }
    }

    public override void Stop(Character owner)
    {
        owner.SetImmortalTime(0);
    }
}

/// <summary>
/// Stops status effects on the owner
/// when the action starts.
/// </summary>
public sealed class RemoveStatus : AnimationAction
{
    public RemoveStatus(float start, float end, StatusEffects status)
        : base(start, end)
    {
        Status = status;
    }

    public StatusEffects Status { get; }

    public override void Run(Character owner, bool first)
    {
        if (first)
        {
            owner.StopStatuses(Status);
        }
    }
}

/// <summary>
/// Kills the owner,
/// or overkills it with <see cref="Overkill"/>.
/// </summary>
public sealed class Suicide : AnimationAction
{
    public Suicide(float start, float end, bool overkill)
        : base(start, end)
    {
        Overkill = overkill;
    }

    public bool Overkill { get; }

    public override void Run(Character owner, bool first)
    {
        // Not limited to the first run.
        if (Overkill)
        {
            owner.OverKill();
        }
        else
        {
            owner.Kill();
            owner.Die();
        }
    }
}
