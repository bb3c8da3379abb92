using System;
using System.Collections.Generic;
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Props;

/// <summary>
/// A piece of the world that joins in: a crate or a lamp, with a solid body in the physics world.
/// It is an entity like any other, except the body is the source of truth about where it is: when
/// something moves it, the body drives the prop. A movable prop is a dynamic body whose own gravity
/// does the falling; an immovable one is kinematic. It reports what it touches, takes damage and
/// status effects when damageable, and breaks once its health runs out.
/// </summary>
public sealed class PhysicsProp : Entity
{
    /// <summary>For how long a prop remembers who it struck, in seconds. Its hit trigger is
    /// reported once per touch, not once per frame that they overlap; a quarter of a second is time
    /// enough to be hit anew by a contact that sincerely comes again, not time enough to be hit by
    /// the same contact again.</summary>
    public const float HitMemory = 0.25f;

    /// <summary>The smallest a side of the body's box may be; a flatter box is thickened to this.</summary>
    private const float Thinnest = 0.01f;

    private readonly PhysicsWorld world;
    private readonly Quaternion boxTurn;
    /// <summary>
    /// Reference equality gives each entity its own entry even if it overrides Equals.
    /// </summary>
    private readonly Dictionary<Entity, float> hits = new(ReferenceEqualityComparer.Instance);
    private readonly List<Entity> touched = [];
    private readonly List<Entity> forgotten = [];       // reused each frame rather than allocated
    private readonly object touchedLock = new();      // touched is filled and emptied across threads
    private EntityManager? level;
    private Vector3 lastPosition;
    private Quaternion lastTurn;
    private float restingTimer = RestFor;   // a fresh prop must stay still a while before it counts as resting
    private bool dead;                        // told to die independently of its health
    private bool started;                     // whether it has shouted for its effects yet
    /// <summary>
    /// In radians, and steeper than the push's 10 degrees below.
    /// </summary>
    private const float KnockbackElevation = 0.6980619f;
    private const float PushElevation = 10f * MathF.PI / 180f;
    /// <summary>For how long, in seconds, the prop stays pointed out to the world's view. It counts
    /// down each frame; negative values mean no highlight is around it.</summary>
    public float Highlighted { get; private set; } = -1f;
    private bool broken;                      // its death has been put into the world once already
    /// <summary>This prop's current status effects — an immutable set rather than a live one.</summary>
    public StatusSet Statuses { get; private set; } = StatusSet.Empty;

    /// <summary>A prop in a world, with its body placed by the given transform.</summary>
    /// <param name="world">The world its body is added to.</param>
    /// <param name="template">What the level says about this thing.</param>
    /// <param name="transform">Where this placement stands; its turn and offset are taken apart off
    /// it.</param>
    /// <exception cref="ArgumentNullException">The world or the template is missing.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The transform cannot be taken apart or its
    /// offset is not finite.</exception>
    public PhysicsProp(PhysicsWorld world, PropTemplate template, Matrix4x4 transform)
    {
        this.world = world ?? throw new ArgumentNullException(nameof(world));
        Template = template ?? throw new ArgumentNullException(nameof(template));
        template.Validate();

        // The sum is not finite if any part is NaN or infinite, or if large finite parts overflow
        // when added.
        if (!Matrix4x4.Decompose(transform, out _, out Quaternion turn, out Vector3 mid) || !float.IsFinite(mid.X + mid.Y + mid.Z))
            throw new ArgumentOutOfRangeException(nameof(transform), transform, "must be a finite placement");

        boxTurn = Quaternion.Normalize(template.Box.Orientation);
        // Each side is thickened separately: a 2 by 0 by 1 box becomes 2 by 0.01 by 1.
        Vector3 sides = Vector3.Max(template.Box.Sides, new Vector3(Thinnest));
        // Taken from the template's sides as given, not the thickened ones.
        Radius = template.Box.Sides.Length() / 2f;              // half the diagonal, the whole prop's

        // the pivot is off the box's middle, and the body is placed by the box's middle
        Vector3 centre = mid + Vector3.Transform(template.Box.Centre, turn);

        Body = world.AddBody(new BoxShape(sides), centre, template.Mass,
            template.Movable ? 0 : BodyOptions.Kinematic);

        // If setting up the body throws, it is taken back out of the world, so no untagged body is
        // left behind.
        try
        {
            // The box's own turn comes first and the placement's second. The Transform getter
            // takes the box's turn back off in the same order.
            Body.Orientation = Quaternion.Concatenate(boxTurn, turn);
            Body.Tag = this;
            Body.AffectedByGravity = template.Movable;
            Body.Listener = new Contacts(this);
        }
        catch
        {
            world.Remove(Body);
            throw;
        }

        // Seeded here so Position and Transform answer even if the body is gone before the first
        // update.
        lastPosition = centre;
        lastTurn = Body.Orientation;
        Events = new EventGroups(template.Events);
        HitPoints = template.MaxHitPoints;
    }

    /// <summary>What the level says about this thing.</summary>
    public PropTemplate Template { get; }

    public PhysicsBody Body { get; }
    public EventGroups Events { get; }

    /// <summary>Where its middle is: the body's while it is in the world, else the last one seen.</summary>
    public override Vector3 Position =>
        Body.IsRemoved || world.IsDisposed ? lastPosition : Body.Position;

    /// <summary>How fast it is moving. A removed or static body is still.</summary>
    public override Vector3 Velocity =>
        Body.IsRemoved || world.IsDisposed || Body.IsStatic ? Vector3.Zero : Body.Velocity;

    /// <summary>Half its box's diagonal, so every part of it lies inside that sphere.</summary>
    public override float Radius { get; }

    /// <summary>Its middle and its turn together — what the model is drawn by.</summary>
    /// <remarks>Derived with neither a scale nor a shear; the box's own turn is taken back off the
    /// body's, and the box's middle is taken back off the position.</remarks>
    public Matrix4x4 Transform
    {
        get
        {
            Quaternion pivot = Body.IsRemoved || world.IsDisposed ? lastTurn : Body.Orientation;
            // Inverts the concatenation made in the constructor, leaving only the placement's
            // turn.
            Quaternion turn = Quaternion.Concatenate(Quaternion.Inverse(boxTurn), pivot);

            Matrix4x4 transform = Matrix4x4.CreateFromQuaternion(turn);
            // Undoes the offset added to the middle in the constructor, giving the pivot back.
            transform.Translation = Position - Vector3.Transform(Template.Box.Centre, turn);
            return transform;
        }
    }

    public override bool IsPhysicsObject => true;

    /// <summary>Its body.</summary>
    protected internal override IEnumerable<PhysicsBody> Bodies => [Body];

    /// <summary>Whether it may be damaged — the template's say-so.</summary>
    public override bool IsDamageable => Template.IsDamageable;

    /// <summary>
    /// An undamageable prop dies only through Kill, whatever its health.
    /// </summary>
    public override bool IsDead =>
        dead || Template.IsDamageable && HitPoints <= 0f;

    /// <summary>A prop that is dead is cleared away by the level.</summary>
    public override bool IsRemovable => IsDead;

    /// <summary>It has not moved for <see cref="RestFor"/> seconds.</summary>
    public bool IsResting => restingTimer < 0f;

    /// <summary>Kills it where it stands. A damageable prop loses its health and breaks; any prop is
    /// marked dead.</summary>
    public void Kill()
    {
        if (Template.IsDamageable)
        {
            // Health is zeroed before Break so that IsDead already holds while death events run.
            HitPoints = 0f;
            Break();
        }
        dead = true;
    }

    /// <summary>
    /// Pushes it away from a point. A dead, immovable or removed prop does not yield, and neither
    /// does one the push is too weak to move.
    /// </summary>
    public override bool Impulse(Vector3 from, float elevation, float power, float distance)
    {
        if (IsDead || !Template.Movable || Body.IsRemoved || world.IsDisposed)
            return false;

        // Gravity's magnitude is passed as a positive number, whichever way the world's Y points.
        Vector3 velocity = DamageRules.PushVelocity(from, Position, elevation, power, distance, Body.Mass, MathF.Abs(world.Settings.Gravity.Y));
        // A change in speed of 0.001 or less counts as no push at all.
        if (velocity.LengthSquared() <= 1e-6f)
            return false;

        // Added to the current velocity rather than replacing it.
        Body.Velocity += velocity;
        return true;
    }

    /// <summary>Whether this prop is one of a level's bosses — said by the level.</summary>
    public bool IsBoss { get; set; }

    /// <summary>Points it out to the world's view for the given time, in seconds.</summary>
    public void Highlight(float time)
    {
        if (!float.IsFinite(time))
            throw new ArgumentOutOfRangeException(nameof(time), time, "must be finite");
        Highlighted = time;
    }

    public override void Update(float dt)
    {
        // counts down to no highlight at all
        Highlighted = MathF.Max(-1f, Highlighted - dt);

        // Raised once, on the first update. If the prop has no manager by then, its effect cues
        // are never raised.
        if (!started)
        {
            started = true;
            foreach (PropEffect effect in Template.Effects)
                Manager?.RaiseCue(this, new PropEffectCue(this, effect));
        }

        if (hits.Count > 0)
        {
            forgotten.Clear();
            forgotten.AddRange(hits.Keys);      // copied so entries can be removed while walking them
            foreach (Entity entity in forgotten)
            {
                // At 0.1 seconds a frame, a 0.25 memory goes to 0.15, then 0.05, then -0.05 and is
                // dropped on the third frame.
                if ((hits[entity] -= dt) <= 0f)
                    hits.Remove(entity);
            }
        }

        // what it struck since the last frame comes in from the body's worker threads, behind one
        // lock; it is taken here and not from those threads.
        Entity[] struck;
        // Swapped out under the same lock the contact threads add under. Walking the copy keeps
        // Fire and Damage from running while the lock is held.
        lock (touchedLock)
        {
            struck = touched.ToArray();
            touched.Clear();
        }

        foreach (Entity entity in struck)
        {
            // a hit is reported once per touch, and only between live entities in the level
            if (IsDead || entity.Manager is null || entity.IsDead || !hits.TryAdd(entity, HitMemory))
                continue;

            EventContext context = new(EventTrigger.Hit);
            Fire(context, entity);
        }

        Vector3 velocity = Velocity;
        // Any motion above 0.001 per second restarts the count. IsResting needs the timer below
        // zero, so the prop must be still for more than RestFor.
        restingTimer = velocity.LengthSquared() > 1e-6f ? RestFor : restingTimer - dt;

        UpdateStatuses(dt);

        // remembered only while the body stands in the world to ask
        if (!Body.IsRemoved && !world.IsDisposed)
        {
            lastPosition = Body.Position;
            lastTurn = Body.Orientation;
        }
    }

    /// <summary>Remembers the level it was added to, so its effects can be ended when it is taken
    /// out.</summary>
    protected internal override void OnAdded()
    {
        // Its body cannot be put back once removed.
        if (Body.IsRemoved)
            throw new InvalidOperationException("a removed prop cannot stand in the level again; make a new one");
        level = Manager;
    }

    /// <summary>Taken out: its effects are ended and its body is removed from the world.</summary>
    protected internal override void OnRemoved()
    {
        // a prop that shouts cues shuts them off itself when it goes away
        if (Template.Effects.Count > 0)
            level?.RaiseCue(this, new PropEffectsEndCue(this));
        // Cleared so that a second removal raises no second end cue.
        level = null;

        if (world.IsDisposed || Body.IsRemoved)
            return;

        // its last place and turn, so it still answers where it stood
        Vector3 position = Body.Position;
        Quaternion turn = Body.Orientation;
        lastPosition = position;
        lastTurn = turn;

        world.Remove(Body);
    }

    private DamageResult Fire(in EventContext context, Entity target) =>
        Events.Fire(context, (e, at) => Run(e, at, target));

    private DamageResult Run(ItemEvent e, Vector3? at, Entity? target)
    {
        Vector3 where = at ?? Position;

        switch (e)
        {
            case DamageEvent damage when target is not null:
                return target.Damage(damage.Damage, this, Position);
            case SplashEvent splash when Manager is { } manager:
                return Splash.Hit(manager, this, this, where, splash.Radius, splash.Damage);
            case SoundEvent cue:
                Manager?.RaiseCue(this, new SoundCue(cue.Cue, cue.Banks, where, -Vector3.UnitZ, cue.Magnitude));
                return DamageResult.None;
            case EffectEvent effect:
                Manager?.RaiseCue(this, new WorldEffectCue(effect.Effect, where, Vector3.UnitY));
                return DamageResult.None;
            case CameraShakeEvent shake:
                Manager?.RaiseCue(this, new CameraShakeCue(where, shake.Magnitude, shake.Time));
                return DamageResult.None;
            case RemoveEvent:
                Kill();
                return DamageResult.None;
            default:
                return DamageResult.None;
        }
    }

    /// <summary>How much health it has left.</summary>
    public float HitPoints { get; private set; }

    /// <summary>Sets its health, never above the template's maximum.</summary>
    public void SetHitPoints(float hitPoints)
    {
        if (!float.IsFinite(hitPoints))
            throw new ArgumentOutOfRangeException(nameof(hitPoints), hitPoints, "must be finite");
        // Only the top is limited; zero or negative health is stored as given.
        HitPoints = MathF.Min(hitPoints, Template.MaxHitPoints);
    }

    /// <summary>The script trigger raised when it breaks. Zero raises none.</summary>
    public int OnDeathTrigger { get; set; }

    /// <summary>The script trigger raised when a hit damages it. Zero raises none.</summary>
    public int OnDamageTrigger { get; set; }

    public override DamageResult Damage(DamageEntry damage, Entity? attacker, Vector3 attackPosition)
    {
        // An undamageable or dead prop is not pushed either.
        if (!Template.IsDamageable || IsDead)
            return DamageResult.None;

        // the push is taken before the resistances are applied
        DamageResult result = Throw(damage, attackPosition);

        // Throw has already used the raw amount, and the statuses and the cost below use the
        // resisted one.
        damage = Resistances.ApplyInclusive(damage, Template.Resistances);
        if (damage.Attack.HasFlag(AttackProperties.Status))
        {
            result |= Status(damage, Elements.Fire, StatusEffects.Burning)
                | Status(damage, Elements.Cold, StatusEffects.Cold)
                | Status(damage, Elements.Water, StatusEffects.Wet)
                | Status(damage, Elements.Poison, StatusEffects.Poisoned);
        }

        // With no damage flag this stays the raw amount after resistances, so the hit counts as
        // deflected only when that amount is zero.
        float hpBefore = damage.Amount;
        if (damage.Attack.HasFlag(AttackProperties.Damage))
        {
            hpBefore = Hurt(damage);
            // a cost is damage, a negative one healing, and none at all immunity
            result |= hpBefore > 0
                ? DamageResult.Damaged
                : hpBefore < 0
                    ? DamageResult.Healed
                    : DamageResult.Immune;

            // Pierced only when the hit actually cost health.
            if (damage.Attack.HasFlag(AttackProperties.Piercing) && damage.Magnitude > 0f && hpBefore > 0f)
                result |= DamageResult.Pierced;
        }

        // health never exceeds the template's maximum, and a hit that costs it no health is deflected
        HitPoints = MathF.Min(HitPoints, Template.MaxHitPoints);
        if (hpBefore == 0)
            result |= DamageResult.Deflected;
        // Break runs at most once, however many hits land at or below zero health.
        if (HitPoints <= 0f)
        {
            result |= DamageResult.Killed;
            Break();
        }
        // a hit that damaged it raises its damage trigger
        if (result.HasFlag(DamageResult.Damaged) && OnDamageTrigger != 0)
            Manager?.RaiseScriptTrigger(this, OnDamageTrigger);
        return result;
    }

    /// <summary>A knockback or push hit gives a movable prop velocity away from the attack, at a
    /// steeper elevation for a knockback; the body's own gravity is what brings it back.</summary>
    private DamageResult Throw(DamageEntry damage, Vector3 attackPosition)
    {
        bool knocked = damage.Attack.HasFlag(AttackProperties.Knockback);
        // A knockback counts as a push too, only at the steeper elevation.
        bool pushed = knocked || damage.Attack.HasFlag(AttackProperties.Pushed);
        if (!pushed || Body.IsRemoved || world.IsDisposed)
            return DamageResult.None;

        Vector3 push = DamageRules.PushVelocity(attackPosition, Position, knocked ? KnockbackElevation : PushElevation, damage.Amount, damage.Magnitude, Body.Mass, MathF.Abs(world.Settings.Gravity.Y));
        if (push.LengthSquared() <= 1e-6f)
            return DamageResult.None;   // nothing left to throw it with

        // an immovable prop is not moved, though the push is still reported
        if (Template.Movable)
            Body.Velocity += push;
        return knocked ? DamageResult.KnockedBack : DamageResult.Pushed;
    }

    private DamageResult Status(DamageEntry damage, Elements element, StatusEffects type)
    {
        // Every bit of the element must be present in the hit, not just one of them.
        if ((damage.Element & element) != element)
            return DamageResult.None;

        StatusChange change = Statuses.Add(
            StatusEffect.Create(type, damage.Amount, damage.Magnitude),
            new Defences(Template.Resistances));

        Statuses = change.Set;
        return change.Outcome switch
        {
            StatusOutcome.Added => DamageResult.StatusAdded,
            StatusOutcome.Removed => DamageResult.StatusRemoved,
            _ => DamageResult.None,
        };
    }

    /// <summary>How much a hit costs it: its amount times its magnitude, with lightning on a wet
    /// prop and earth or ice on a frozen one counting for more. The cost is taken off its health.</summary>
    private float Hurt(DamageEntry damage)
    {
        float hpForMod = damage.Amount;
        float mSecondsHolding = damage.Magnitude;

        // Only a hit whose element is exactly lightning is tripled; lightning mixed with another
        // element is not. Amount 40 at magnitude 2 on a wet prop costs 240.
        hpForMod = damage.Element == Elements.Lightning && Statuses.Has(StatusEffects.Wet)
            ? hpForMod * 3f   // 300% of what lands on what is wet
            : hpForMod;

        // life thins any poison on it
        if ((damage.Element & Elements.Life) == Elements.Life)
            Statuses = Statuses.ThinPoison(mSecondsHolding);

        // Any earth or ice bit counts. For example, amount 250 at magnitude 0.5 gives (250 - 200)
        // * 3 = 150, and the magnitude is raised to 1, so the cost is 150. Amounts of 200 or less
        // cost nothing.
        if ((damage.Element & (Elements.Earth | Elements.Ice)) != 0 && Statuses.Has(StatusEffects.Frozen))
        {
            // an earth or ice hit on what is frozen costs three times what is over 200, with a
            // magnitude of at least one
            float plain = MathF.Max(hpForMod - 200f, 0f);
            // Raised before the multiply below, so a frozen hit is never scaled down by a small
            // magnitude.
            mSecondsHolding = MathF.Max(1f, mSecondsHolding);
            hpForMod = plain * 3f;
        }

        // Truncated toward zero after scaling: amount 250 at magnitude 1.5 costs 375, and 10.7
        // becomes 10 while -10.7 becomes -10.
        hpForMod = (int)(hpForMod * mSecondsHolding);
        HitPoints -= hpForMod;
        return hpForMod;
    }

    /// <summary>What its status effects do to it this frame, and the hitpoints they rid it of as they
    /// act.</summary>
    private void UpdateStatuses(float dt)
    {
        // what can take a hit can catch a status
        if (!Template.IsDamageable)
            return;

        // a dead prop keeps no statuses
        if (IsDead)
        {
            // This also covers a prop killed while its health is still above zero.
            Statuses = Statuses.Cleared();
            return;
        }

        StatusTick tick = Statuses.Update(dt, HitPoints, Template.MaxHitPoints);
        Statuses = tick.Set;

        foreach (StatusDamage loss in tick.Damage)
            HitPoints -= loss.Amount;

        // statuses that wear it down to nothing break it, as a hit would
        if (HitPoints <= 0f)
            Break();
    }

    /// <summary>Said once, when it is broken: raises its death trigger, fires its death events and
    /// scatters its pieces.</summary>
    private void Break()
    {
        if (broken)
            return;
        // Set before anything is raised, so a death event that removes the prop reaches Kill and
        // Break again and returns here instead of recursing.
        broken = true;

        // its trigger before its events and its pieces
        if (OnDeathTrigger != 0)
            Manager?.RaiseScriptTrigger(this, OnDeathTrigger);
        EventContext context = new(EventTrigger.Death);
        // With no target, damage events are skipped and fall through to the default branch.
        Fire(context, null!);

        // The scatter radius is never below 0.2, however small the box.
        if (Template.Gibs.Count > 0)
            Manager?.RaiseCue(this, new GibsCue(Template.Gibs, Position, MathF.Max(Radius, 0.2f),
                Template.GibTrailEffect, Statuses.Has(StatusEffects.Frozen)));
    }

    /// <summary>The time a prop must have gone without moving for to stand at rest.</summary>
    private const float RestFor = 1f;

    /// <summary>What the physics world gives back: records what this prop struck, on the body's
    /// worker threads, to be handled on the main one.</summary>
    private sealed class Contacts(PhysicsProp prop) : IContactListener
    {
        /// <inheritdoc/>
        public ContactResponse OnContact(PhysicsBody body, in Contact contact)
        {
            // Bodies with no entity tag are neither recorded nor handled.
            if (contact.OtherBody?.Tag is not Entity other)
                return ContactResponse.None;

            // Runs on the physics worker threads, so it only records the contact here.
            lock (prop.touchedLock)
            {
                prop.touched.Add(other);
            }

            // A non-solid prop still records the touch and still fires hit events, but nothing
            // collides with it.
            if (!prop.Template.Solid)
                return ContactResponse.Ghost;   // struck and noticed, stood on by nothing

            // a movable prop that may not be pushed lets characters go
            return prop.Template.Movable && !prop.Template.Pushable && other is Character
                ? ContactResponse.LetGo
                : ContactResponse.None;
        }
    }
}
