/*
 * Actions that act on a character over a span of an animation, each a subclass of AnimationAction
 * with a Run that takes the owner and a first flag, and optionally a Stop. Most act only when
 * first is true and turn into cues raised on the owner (sound, effect, footstep, camera shake).
 * Others add force or velocity to the owner's body, change its capsule, or grip, damage, throw and
 * release a target character. Stop undoes what the span began: Crouch resets the capsule, an
 * attached PlayEffect ends its effect, and DealDamage ends the melee strike. Constructors pass
 * float settings through the base class's Finite.
 */
using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Animation.Actions;

/// <summary>A surge of velocity along the owner's facing.</summary>
/// <remarks>
/// X is lateral and Y vertical. Z is subtracted along the facing.
/// </remarks>
public sealed class Move : AnimationAction
{
    public Move(float start, float end, Vector3 velocity) : base(start, end)
    {
        Velocity = Finite(velocity, nameof(velocity));
    }

    public Vector3 Velocity { get; }

    /// <summary>
    /// There is no first check, so a force is added on every Run for as long as the action runs.
    /// </summary>
    public override void Run(Character owner, bool first)
    {
        Vector3 forward = owner.Body.Facing;
        // The lateral axis is perpendicular to both the facing and world up.
        Vector3 right = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitY));
        // For example, Velocity (0, 2, -3) gives 2 units up plus 3 along the facing, because Z is
        // subtracted.
        Vector3 velocity = Velocity.X * right + Velocity.Y * Vector3.UnitY - Velocity.Z * forward;
        // The force scales with the owner's animation speed.
        owner.Body.AddExtraForce(velocity * owner.AnimationSpeed);
    }
}

/// <summary>A jump onto a point displaced away from the owner.</summary>
/// <remarks>
/// Both range bounds are optional: the range clamps to whichever are set.
/// </remarks>
public sealed class Jump : AnimationAction
{
    public Jump(float start, float end, float elevation, float? minRange, float? maxRange) : base(start, end)
    {
        Elevation = Finite(elevation, nameof(elevation));
        // An unset bound stays unset; a set one must be a number the clamp can use.
        MinRange = minRange is { } min ? Finite(min, nameof(minRange)) : null;
        MaxRange = maxRange is { } max ? Finite(max, nameof(maxRange)) : null;
    }

    public float Elevation { get; }
    public float? MinRange { get; }
    public float? MaxRange { get; }

    public override void Run(Character owner, bool first)
    {
        // The jump fires once per span, and only for a living, free, non-player character.
        if (!first || owner.IsPlayer || owner.IsDead || owner.IsEntangled)
        {
            return;
        }
        // An unset bound counts as 0 here.
        float min = MinRange ?? 0f;
        float max = MaxRange ?? 0f;

        // Without a target, the aim point lies along the facing at the middle of the range, e.g. 7
        // ahead for bounds 4 and 10. With both bounds unset it is the owner's own position, and
        // the zero-length check below stops the jump.
        Vector3 position = owner.Target?.Position ?? owner.Position + owner.Body.Facing * (min + (max - min) * 0.5f);
        // The lead is on the target's way: its own motion, not its orientation.
        Vector3 targetVelocity = owner.Target?.Velocity ?? Vector3.Zero;
        if (targetVelocity.LengthSquared() > float.Epsilon)
        {
            // Half of the target's velocity is added, leading a moving target.
            position += targetVelocity * 0.5f;
        }
        Vector3 direction = position - owner.Position;
        if (direction.LengthSquared() < float.Epsilon)
        {
            return;
        }

        // The jump overshoots the aim point by 10% before the bounds clamp it. For example, a
        // distance of 10 gives 11, and MaxRange 9 cuts that to 9.
        float range = direction.Length() * 1.1f;
        if (MinRange is { } near)
        {
            range = MathF.Max(near, range);
        }
        if (MaxRange is { } far)
        {
            range = MathF.Min(far, range);
        }

        // The body is allowed to move before the jump is issued.
        owner.Body.AllowMove = true;
        owner.Jump(Vector3.Normalize(direction) * range, Elevation);
    }
}

/// <summary>Sets the carrier's collision capsule for the action's span.</summary>
public sealed class Crouch : AnimationAction
{
    public Crouch(float start, float end, float radius, float length) : base(start, end)
    {
        Radius = Finite(radius, nameof(radius));
        Length = Finite(length, nameof(length));
    }

    public float Radius { get; }
    public float Length { get; }

    public override void Run(Character owner, bool first)
    {
        if (first)
        {
            // The capsule is set once at the start of the span and stays until Stop resets it.
            owner.SetCapsule(Radius, Length);
        }
    }

    public override void Stop(Character owner)
    {
        owner.ResetCapsule();
    }
}

/// <summary>Plays a sound cue at the character.</summary>
public sealed class PlaySound : AnimationAction
{
    public PlaySound(float start, float end, string cue, int banks) : base(start, end)
    {
        Cue = cue ?? throw new ArgumentNullException(nameof(cue));
        Banks = banks;
    }

    public string Cue { get; }
    public int Banks { get; }

    public override void Run(Character owner, bool first)
    {
        if (first)
        {
            // The cue is raised once, at the owner's position and facing when the span starts.
            owner.RaiseCue(new SoundCue(Cue, Banks, owner.Position, owner.Body.Facing, null));
        }
    }
}

/// <summary>Plays an effect at a bone; an attached effect ends with the action.</summary>
public sealed class PlayEffect : AnimationAction
{
    public PlayEffect(float start, float end, string effect, string bone, bool attach) : base(start, end)
    {
        Effect = effect ?? throw new ArgumentNullException(nameof(effect));
        Bone = bone ?? throw new ArgumentNullException(nameof(bone));
        Attach = attach;
    }

    public string Effect { get; }
    public string Bone { get; }
    public bool Attach { get; }

    public override void Run(Character owner, bool first)
    {
        if (first)
        {
            // The cue carries this action instance, and so does the end cue raised at Stop.
            owner.RaiseCue(new EffectCue(Effect, Bone, Attach, this));
        }
    }

    public override void Stop(Character owner)
    {
        // An effect that is not attached is left to play out after the action stops.
        if (Attach)
        {
            owner.RaiseCue(new EffectEndCue(this));
        }
    }
}

/// <summary>Plays a footstep on a character's ground.</summary>
public sealed class Footstep : AnimationAction
{
    public Footstep(float start, float end) : base(start, end) { }

    public override void Run(Character owner, bool first)
    {
        Physics.Characters.CharacterBody body = owner.Body;
        // A footstep sounds only once, and only while the body stands on ground and is not
        // levitating.
        if (!first || !body.IsTouchingGround || body.Conditions.IsLevitating)
        {
            return;
        }

        // The sound rises by the body's height offset, and in water by the water depth as well.
        // Out of water the extra is 0.
        Vector3 position = owner.Position with { Y = owner.Position.Y + body.HeightOffset };
        float scalar = body.IsInWater ? body.WaterDepth : 0f;
        // A body with no ground material reports material 0.
        owner.RaiseCue(new FootstepCue(
            body.GroundMaterial ?? 0,
            body.Body.Mass,
            position with { Y = position.Y + scalar },
            body.Facing,
            scalar));
    }
}

/// <summary>Shakes the camera at the owner's position.</summary>
public sealed class CameraShake : AnimationAction
{
    public CameraShake(float start, float end, float duration, float magnitude) : base(start, end)
    {
        Duration = Finite(duration, nameof(duration));
        Magnitude = Finite(magnitude, nameof(magnitude));
    }

    public float Duration { get; }
    public float Magnitude { get; }

    public override void Run(Character owner, bool first)
    {
        if (first)
        {
            // The shake is raised once, centred on the owner's position when the span starts.
            owner.RaiseCue(new CameraShakeCue(owner.Position, Magnitude, Duration));
        }
    }
}

/// <summary>Grips the owner's target character when it is within reach.</summary>
public sealed class Grip : AnimationAction
{
    private string gripBone;
    private string targetBone;
    private bool finishOnGrip;

    public Grip(float start, float end, Characters.GripType type,
        float radius, float tolerance, string gripBone, string targetBone, bool finishOnGrip) : base(start, end)
    {
        this.gripBone = gripBone;
        this.targetBone = targetBone;
        this.finishOnGrip = finishOnGrip;
        Type = type;
        Radius = Finite(radius, nameof(radius));
        // The tolerance is truncated to an int, and a truncated 0 becomes 10. For example, 3.9
        // gives 3 and 0.7 gives 10.
        Tolerance = (int)tolerance == 0 ? 10 : (int)tolerance;
    }

    public Characters.GripType Type { get; }
    public float Radius { get; }
    public int Tolerance { get; }

    public override void Run(Character owner, bool first)
    {
        // There is no first check, so each Run tries again until a grip succeeds or the owner is
        // already gripping.
        if (owner.IsPlayer || owner.IsGripping
            || owner.Target is not Characters.Character target
            || owner.World.IsDisposed || owner.World.IsStepping
            || target.SelfShield is { IsActive: true, IsSolid: true })
        {
            return;
        }

        // A missing skeleton or bone falls back to the owner's position and the body's own radius.
        // A found bone reaches from its world translation by Radius.
        int bone = owner.Skeleton?.IndexOf(gripBone) ?? -1;
        Vector3 from;
        float reach;
        if (bone < 0)
        {
            from = owner.Position;
            reach = owner.Body.Shape.Radius;
        }
        else
        {
            from = owner.BoneWorld(bone).Translation;
            reach = Radius;
        }
        // The distance ignores height. For example, with a target radius of 0.5 and a reach of 1,
        // a flat distance of 1.4 is in reach and 1.5 is not.
        Vector2 aim = new(target.Position.X - from.X, target.Position.Z - from.Z);
        // The radius is measured flat, from the hand to the target's axis.
        if (aim.Length() >= target.Body.Shape.Radius + reach
            || owner.World.CastSegment(owner.Position, target.Position) is not null)
        {
            // A non-null cast between the owner and the target also refuses the grip.
            return;
        }
        // Any shield between the owner and the target refuses.
        foreach (Entities.IShield shield in owner.Manager?.Shields ?? [])
        {
            // The shield test uses Radius whichever reach was chosen above.
            if (shield.Blocks(owner.Position, target.Position, Radius, out _))
            {
                return;
            }
        }

        // The default grip type passes the owner's grip-bone index, which may be -1. Other types
        // use the target's named bone, or -1 if the target lacks it.
        int bodyBone = Type != default ? target.Skeleton?.IndexOf(targetBone) ?? -1 : bone;
        // The state changes only when the grip succeeds and finishOnGrip is set.
        if (owner.GripCharacter(target, Type, bodyBone, Tolerance) && finishOnGrip)
        {
            owner.ChangeState(CharacterStates.Gripping);
        }
    }
}

/// <summary>Damages the owner, or the character being gripped, for the action's span.</summary>
public sealed class DamageGrip : AnimationAction
{
    private bool toOwner;

    public DamageGrip(
        float start,
        float end,
        bool toOwner,
        IReadOnlyList<Combat.DamageEntry> damages) : base(start, end)
    {
        this.toOwner = toOwner;
        Damages = damages ?? throw new ArgumentNullException(nameof(damages));
    }

    public IReadOnlyList<Combat.DamageEntry> Damages { get; }

    /// <summary>
    /// All damage entries are applied on every Run, with the owner as the source. With no one
    /// gripped, nothing is damaged.
    /// </summary>
    public override void Run(Character owner, bool first)
    {
        Character? subject = toOwner ? owner : owner.GrippedCharacter;
        foreach (Combat.DamageEntry damage in subject is null ? [] : Damages)
        {
            subject!.Damage(damage, owner, owner.Position);
        }
    }
}

/// <summary>Lets go of a gripped character, clearing its collision damages.</summary>
public sealed class ReleaseGrip : AnimationAction
{
    public ReleaseGrip(float start, float end) : base(start, end) { }

    public override void Run(Character owner, bool first)
    {
        // Collision damages are cleared before the release.
        if (owner.GrippedCharacter is { } gripped)
        {
            gripped.CollisionDamages = [];
        }
        owner.ReleaseAttachedCharacter();
    }
}

/// <summary>Throws a gripped character along the AI's throw aim.</summary>
/// <remarks>
/// The player throws along the facing; an AI without a throw aim does not throw.
/// </remarks>
public sealed class ThrowGrip : AnimationAction
{
    public ThrowGrip(float start, float end) : base(start, end) { }

    public override void Run(Character owner, bool first)
    {
        if (!first || owner.GrippedCharacter is not { } gripped)
        {
            return;
        }

        // The throw aim is consumed here even when no throw follows.
        GripThrowAim? aim = owner.GripThrow;
        owner.GripThrow = null;
        // The player throws along the facing with a fixed Y of 0.1. The AI's velocity uses the
        // aim's range and elevation with gravity passed as a positive magnitude.
        Vector3? velocity = owner.IsPlayer
            ? owner.Body.Facing with { Y = 0.1f }
            : aim is { } a
                ? AI.ThrowGripBehaviour.Velocity(owner.Position, owner.Body.Facing, gripped.Position,
                    a.MinRange, a.MaxRange, a.Elevation, -owner.World.Settings.Gravity.Y)
                : null;
        if (velocity is not { } launch)
        {
            return;
        }

        // The character is released first, then the launch velocity is pushed onto its body.
        owner.ReleaseAttachedCharacter();
        gripped.Body.PushVelocity(launch);
    }
}

/// <summary>Shoots a frog tongue of a bounded length when the action starts.</summary>
public sealed class Tongue : AnimationAction
{
    public Tongue(float start, float end, float maxLength) : base(start, end)
    {
        MaxLength = Finite(maxLength, nameof(maxLength));
    }

    public float MaxLength { get; }

    public override void Run(Character owner, bool first)
    {
        // No tongue is made once the manager holds Capacity entities or more.
        if (!first || owner.Manager is not { } manager || owner.World.IsDisposed || manager.Entities.Count >= EntityManager.Capacity)
        {
            return;
        }

        Entities.FrogTongue tongue = new(owner.World, owner, MaxLength);
        try
        {
            manager.Add(tongue);
        }
        catch
        {
            owner.World.Remove(tongue.Body);
            throw;
        }
    }
}

/// <summary>Kills the gripped character outright.</summary>
public sealed class OverkillGrip : AnimationAction
{
    public OverkillGrip(float start, float end) : base(start, end) { }

    public override void Run(Character owner, bool first)
    {
        // This acts on every Run, and does nothing when no one is gripped.
        owner.GrippedCharacter?.OverKill();
    }
}

/// <summary>Damages with the item a slot holds, while the action runs.</summary>
public sealed class DealDamage : AnimationAction
{
    public DealDamage(float start, float end, int slot, Items.DamageTargets targets) : base(start, end)
    {
        // Only slots 0 through 7 are accepted.
        if (slot is < 0 or >= 8)
        {
            throw new ArgumentOutOfRangeException(nameof(slot), slot, "not a slot");
        }
        Slot = slot;
        Targets = targets;
    }

    public int Slot { get; }
    public Items.DamageTargets Targets { get; }

    public override void Run(Character owner, bool first)
    {
        if (owner.HeldItem(Slot) is not { } item)
        {
            return;
        }
        // Melee begins once with the held item, then strikes on every Run that still finds an item
        // in the slot.
        if (first)
        {
            Items.Melee.Begin(owner, item);
        }
        Items.Melee.Strike(owner, item, Targets);
    }

    public override void Stop(Character owner)
    {
        // Stop ends the melee with whatever item the slot has at that moment, and does nothing if
        // it is empty.
        if (owner.ItemIn(Slot) is { } item)
        {
            Items.Melee.End(owner, item);
        }
    }
}
