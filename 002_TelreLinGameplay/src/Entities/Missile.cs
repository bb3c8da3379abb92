using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Entities;

/// <summary>
/// An item the wand threw (or its child): a fireball, hail, a missile or a spawning star.
/// </summary>
/// <remarks>
/// <para>
/// A missile is where its item's events mostly happen. It fires the item's list from its own events: when it is thrown,
/// every frame it flies, when it collides, when it touches a body and when it is hit.
/// </para>
/// <para>
/// <b>Damage a target</b> only happens when the missile met something; where there is nothing, it is skipped.
/// <b>Splash</b> hits what is inside the radius about the missile's position. <b>Damage the owner</b> is paid by whoever
/// cast it, and only when the missile <i>has</i> an owner. It is not a hostility test: the caster is the one being hurt.
/// </para>
/// </remarks>
public sealed class Missile : Entity
{
    /// <summary>The body's mass.</summary>
    public const float Mass = 4.0f;

    /// <summary>How long a struck entity is not struck again - a fireball passes through a thing it just hit.</summary>
    public const float StrikeMemory = 0.25f;

    /// <summary>
    /// How long a <b>pierced</b> entity may be passed through. A missile can bounce, and one that hit a body and reflected
    /// would otherwise hit it again.
    /// </summary>
    public const float PassMemory = 5.0f;

    /// <summary>The pause between hits on the things around.</summary>
    public const float CollisionPause = 0.15f;

    /// <summary>The floor: a missile that falls this far below is gone.</summary>
    public const float LowestY = -50f;

    /// <summary>The speed a velocity-based event reads at in full.</summary>
    public const float FullSpeed = 50f;

    private readonly PhysicsWorld world;
    private readonly float radius;
    /// <summary>
    /// Keyed by reference, so two entities that compare equal are still remembered apart.
    /// </summary>
    private readonly Dictionary<Entity, float> struck = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Entity, float> passed = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Keyed by each RemoveEvent instance, so two remove events in the item each count their own
    /// bounces.
    /// </summary>
    private readonly Dictionary<RemoveEvent, int> bouncesLeft = new(ReferenceEqualityComparer.Instance);
    private bool dead;
    private bool collided;
    private float collisionTimer;
    private float collisionSpeed;
    private Vector3? pendingVelocity;
    private Vector3 lastPosition;
    private bool started;
    private float damageTaken;
    private Elements damageElements;
    private Vector3 lastKnownTarget;

    /// <summary>
    /// Dot product at or below which a homing missile has turned off, so it does not fly backwards.
    /// </summary>
    public float HomingTolerance { get; init; } = -0.75f;

    /// <param name="world">The world the missile's body goes into.</param>
    /// <param name="owner">
    /// Whose it is. Null for spells that belong to nobody and so do not spare the owner - there is no owner to spare.
    /// </param>
    /// <param name="position">Where it starts. Its body's centre.</param>
    /// <param name="velocity">Where it is going and how fast.</param>
    /// <param name="radius">How far its collision box reaches <i>either side of the centre</i> - its half-extent.</param>
    /// <param name="events">Its events.</param>
    /// <param name="target">What it homes on, where <paramref name="homing"/> steers.</param>
    /// <param name="homing">How hard it steers; see <see cref="Homing"/>.</param>
    /// <param name="danger">See <see cref="Danger"/>.</param>
    /// <param name="facesVelocity">See <see cref="FacesVelocity"/>.</param>
    /// <param name="canHitOwner">See <see cref="CanHitOwner"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="world"/> or <paramref name="events"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The radius is not positive, or a number is not finite.</exception>
    public Missile(PhysicsWorld world, Entity owner, Vector3 position, Vector3 velocity, float radius,
        IReadOnlyList<EventGroup> events, Entity target = null, float homing = 0f, float danger = 2f,
        bool facesVelocity = true, bool canHitOwner = false)
    {
        this.world = world ?? throw new ArgumentNullException(nameof(world));
        ArgumentNullException.ThrowIfNull(events);
        // Written as !(radius > 0) so NaN is rejected along with zero and negatives; IsFinite then
        // rejects positive infinity.
        if (!(radius > 0f) || !float.IsFinite(radius))
        {
            throw new ArgumentOutOfRangeException(nameof(radius), radius, "must be positive");
        }

        // Each component is checked on its own, because one NaN in position or velocity would
        // carry into the body and every later step.
        foreach (var (value, name) in new[]
        {
            (homing, nameof(homing)), (danger, nameof(danger)),
            (velocity.X, nameof(velocity)), (velocity.Y, nameof(velocity)), (velocity.Z, nameof(velocity)),
            (position.X, nameof(position)), (position.Y, nameof(position)), (position.Z, nameof(position)),
        })
        {
            if (!float.IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(name, value, "must be finite");
            }
        }

        this.radius = radius;
        lastPosition = position;
        Owner = owner;
        Target = target;
        Homing = homing;
        Danger = danger;
        FacesVelocity = facesVelocity;
        CanHitOwner = canHitOwner;
        // An owner it may hit is skipped for its first StrikeMemory (0.25 s) of flight. Forget
        // then drops the entry, and the caster can be hit.
        if (canHitOwner && owner != null)
        {
            passed[owner] = StrikeMemory;
        }

        Events = new EventGroups(events);
        // Decided once here. The missile pierces if any damage event in any group carries the
        // Piercing flag.
        Piercing = events.SelectMany(g => g.Events).OfType<DamageEvent>().Any(d => d.Damage.Attack.HasFlag(AttackProperties.Piercing));

        // The box side is twice the half-extent, so radius 0.5 gives a 1-unit cube. Gravity is
        // off, so only velocity changes move it up or down.
        Body = world.AddBody(new BoxShape(new Vector3(2f * radius)), position, Mass,
            BodyOptions.DisableGravity);
        Body.Friction = 0.8f;
        Body.Restitution = 0.1f;
        Body.Tag = this;
        Body.Velocity = velocity;
        Body.Listener = new Contacts(this);
        SpawnSpeed = velocity.Length();
    }

    /// <summary>The body.</summary>
    public PhysicsBody Body { get; }

    /// <summary>Whose it is, or null.</summary>
    public Entity Owner { get; }

    /// <summary>Whether it may hit the one that cast it.</summary>
    public bool CanHitOwner { get; }

    /// <summary>What it is steering towards (<see cref="Homing"/>), or null.</summary>
    public Entity Target { get; }

    /// <summary>
    /// How hard it steers: <c>0</c> is none. Zeroed for good once it has turned off (the dot test).
    /// </summary>
    public float Homing { get; private set; }

    /// <summary>How dangerous it is; see <see cref="Entity.Danger"/>.</summary>
    public override float Danger { get; }

    /// <summary>
    /// Whether the body is turned onto its velocity; otherwise it keeps its own turn.
    /// </summary>
    public bool FacesVelocity { get; }

    /// <summary>What it looks like, for whatever draws it; null where unset.</summary>
    public object Look { get; init; }

    /// <summary>The glow it carries, by the elements it has.</summary>
    public Elements Glow { get; init; }

    /// <summary>Where it is and which way it faces: its body's turn, or onto its velocity.</summary>
    public Matrix4x4 Transform
    {
        get
        {
            // Once removed, the body is not read; lastPosition is the spot OnRemoved saved.
            if (Body.IsRemoved || world.IsDisposed)
            {
                return Matrix4x4.CreateTranslation(lastPosition);
            }

            // A zero velocity cannot be normalised, so the body's own turn is used instead.
            if (!FacesVelocity || Body.Velocity.LengthSquared() <= 1e-12f)
            {
                var spin = Matrix4x4.CreateFromQuaternion(Body.Orientation);
                spin.Translation = Body.Position;
                return spin;
            }

            var forward = Vector3.Normalize(Body.Velocity);
            var right = Vector3.Cross(forward, Vector3.UnitY);
            // Flying straight up or down makes the cross with UnitY zero; UnitX stands in as the
            // right axis.
            right = right.LengthSquared() > 1e-12f ? Vector3.Normalize(right) : Vector3.UnitX;
            var up = Vector3.Normalize(Vector3.Cross(right, forward));
            // The third row is -forward, so the model's -Z points along the flight, the same axis
            // Heading falls back on.
            return new Matrix4x4(
                right.X, right.Y, right.Z, 0f,
                up.X, up.Y, up.Z, 0f,
                -forward.X, -forward.Y, -forward.Z, 0f,
                Body.Position.X, Body.Position.Y, Body.Position.Z, 1f);
        }
    }

    /// <summary>Its events, grouped as the item's were.</summary>
    public EventGroups Events { get; }

    /// <summary>
    /// Whether it carries a piercing hit. Such a missile passes through what it has already struck instead of bouncing off it.
    /// </summary>
    public bool Piercing { get; }

    /// <summary>Its speed the moment it was thrown.</summary>
    public float SpawnSpeed { get; }

    /// <summary>
    /// Its <b>age</b> - how long it has flown, accumulated by <see cref="Update"/> and handed to the events it fires.
    /// </summary>
    public float TimeAlive { get; private set; }

    /// <inheritdoc/>
    public override Vector3 Position => !Body.IsRemoved && !world.IsDisposed ? Body.Position : lastPosition;

    /// <inheritdoc/>
    public override Vector3 Velocity => !Body.IsRemoved && !world.IsDisposed ? Body.Velocity : Vector3.Zero;

    /// <inheritdoc/>
    public override float Radius => radius;

    /// <inheritdoc/>
    public override bool IsDead => dead;

    /// <inheritdoc/>
    public override bool IsRemovable => dead;

    /// <inheritdoc/>
    public override bool IsDamageable => true;

    /// <summary>
    /// Pushed by something: applied to its <i>velocity</i> rather than as a physics impulse - it steers by that, and its
    /// gravity is off.
    /// </summary>
    public override bool Impulse(Vector3 from, float elevation, float power, float distance)
    {
        if (dead || Body.IsRemoved || world.IsDisposed)
        {
            return false;
        }

        // The world's gravity magnitude goes in even though this body ignores gravity.
        var push = DamageRules.PushVelocity(from, Position, elevation, power, distance, Body.Mass,
            MathF.Abs(world.Settings.Gravity.Y));
        // A negligible push leaves the velocity untouched and reports no effect.
        if (push.LengthSquared() <= 1e-6f)
        {
            return false;
        }

        // Replaces the velocity rather than adding to it.
        Body.Velocity = push;
        return true;
    }

    /// <summary>
    /// Fires the <see cref="EventTrigger.Activated"/> events once - what a missile does <i>as it leaves</i> - and notes where
    /// its target is.
    /// </summary>
    public void Start()
    {
        if (started)
        {
            return;
        }

        started = true;
        if (Target is { } target)
        {
            // Aims one radius above the target's position: a target at y = 0 with radius 1 is
            // aimed at y = 1.
            lastKnownTarget = target.Position + new Vector3(0f, target.Radius, 0f);
        }

        // No target is passed, so damage-a-target events do nothing at launch.
        _ = Fire(new EventContext(EventTrigger.Activated), target: null);
    }

    /// <summary>Counts what hit it, for the <see cref="EventTrigger.Damaged"/> events of the next update.</summary>
    /// <param name="damage">What it is hit with.</param>
    /// <param name="attacker">Who hit it.</param>
    /// <param name="attackPosition">Where the attack came from.</param>
    /// <returns>What it did with it.</returns>
    public override DamageResult Damage(DamageEntry damage, Entity attacker, Vector3 attackPosition)
    {
        // Only counted here. The Damaged events fire on the next Update, and the attacker always
        // gets None back.
        damage = Character.Boosted(damage, attacker);
        if (damage.Amount != 0f)
        {
            (damageTaken, damageElements) = (damageTaken + damage.Amount, damageElements | damage.Element);
        }

        return DamageResult.None;
    }

    /// <summary>
    /// Kills it: it becomes removable and raises its item's <see cref="ItemEffectEndCue">effect-end</see>.
    /// </summary>
    public void Kill()
    {
        if (dead)
        {
            return;
        }

        dead = true;
        // Without a manager it still dies, but no effect-end cue is raised.
        Manager?.RaiseCue(this, new ItemEffectEndCue(this));
    }

    /// <inheritdoc/>
    public override void Update(float dt)
    {
        if (dead)
        {
            return;
        }

        // Memories count down before anything else, so an entry that expires this frame no longer
        // blocks a hit.
        Forget(struck, dt);
        Forget(passed, dt);
        TimeAlive += dt;

        // Velocity chosen inside a contact callback is set here, outside contact handling.
        if (pendingVelocity is { } impulse)
        {
            Body.Velocity = impulse;
            pendingVelocity = null;
        }

        Steer(dt);

        var later = new EventContext(EventTrigger.Always | EventTrigger.Moving, Threshold: 0f, HitPoints: 0, Elements: Elements.None, Time: TimeAlive);
        if (collided)
        {
            // The first frame of a pause only.
            if (collisionTimer <= float.Epsilon)
            {
                // The threshold is the squared speed: a hit at speed 10 reads 100.
                later = later with { Trigger = later.Trigger | EventTrigger.Collision, Threshold = collisionSpeed };
            }

            collisionTimer += dt;
            if (collisionTimer >= CollisionPause)
            {
                collided = false;
                collisionTimer = 0f;
            }
        }

        // Cleared every frame, so only contacts since the last update count.
        collisionSpeed = 0f;
        if (damageTaken != 0f)
        {
            // Truncated to int: 12.7 damage reads as 12. Negative amounts are summed in as well.
            later = later with { Trigger = later.Trigger | EventTrigger.Damaged, HitPoints = (int)damageTaken, Elements = damageElements };
        }

        _ = Fire(later, target: null);
        // Cleared after firing, so each hit is reported in exactly one update.
        damageTaken = 0f;
        damageElements = Elements.None;

        if (Position.Y <= LowestY)
        {
            Kill();
        }
    }

    /// <summary>
    /// Bends its velocity towards what it follows, by <paramref name="dt"/>. A target that is gone is still aimed at where it
    /// was last seen; once the target falls behind, homing stops for good.
    /// </summary>
    private void Steer(float dt)
    {
        if (Homing <= 0f)
        {
            return;
        }

        // Refreshed only while the target lives and has a manager; otherwise the last known point
        // is kept.
        if (Target is { IsDead: false, Manager: not null } target)
        {
            lastKnownTarget = target.Position + new Vector3(0f, target.Radius, 0f);
        }

        var velocity = Body.Velocity;
        var toward = lastKnownTarget - Body.Position;
        // A zero velocity or a zero offset cannot be normalised.
        if (velocity.LengthSquared() <= 1e-6f || toward.LengthSquared() <= 1e-12f)
        {
            return;
        }

        var forward = Vector3.Normalize(velocity);
        var direction = Vector3.Normalize(toward);
        // With the default -0.75, a target about 139 degrees or more off the heading ends homing
        // for good.
        if (Vector3.Dot(forward, direction) <= HomingTolerance)
        {
            Homing = 0f;
            return;
        }

        // The axis is zero when already aimed straight at the target. The opposite case was caught
        // above.
        var axis = Vector3.Cross(forward, direction);
        if (axis.LengthSquared() > 1e-12f)
        {
            // Turns by dt * 10 * Homing radians and keeps the speed: dt 1/60 and Homing 0.5 gives
            // about 0.083 rad, near 4.8 degrees per frame.
            Body.Velocity = Vector3.Transform(velocity,
                Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), dt * 10f * Homing));
        }
    }

    private static void Forget(Dictionary<Entity, float> memory, float dt)
    {
        if (memory.Count == 0)
        {
            return;
        }

        // A snapshot of the keys, because entries are changed and removed inside the loop.
        foreach (var key in memory.Keys.ToList())
        {
            memory[key] -= dt;
            if (memory[key] <= 0f)
            {
                memory.Remove(key);
            }
        }
    }

    /// <summary>Fires the matching <see cref="Gameplay.Items.EventGroup"/>s, with the missile as the caller.</summary>
    /// <param name="context">What happened.</param>
    /// <param name="target">What the hit was on, where there was one.</param>
    /// <returns>What they did together.</returns>
    private DamageResult Fire(in EventContext context, Entity target) =>
        Events.Fire(context, (e, at) => Run(e, at, target));

    /// <summary>One event's turn - damaging the target, splashing, hurting the owner, a sound, an effect, a blast, a decal or a bounce.</summary>
    private DamageResult Run(ItemEvent e, Vector3? at, Entity target)
    {
        switch (e)
        {
            // Only Meet passes a target, so this fires only on touching a body.
            case DamageEvent damageEvent when target is not null:
                // The attacker passed on is the owner, which may be null.
                return target.Damage(Scaled(damageEvent.Damage, damageEvent.VelocityBased), Owner, Position);

            case SplashEvent splash when Manager is { } manager:
                // The ones in the radius.
                return Splash.Hit(manager, Owner, this, at ?? Position, splash.Radius, splash.Damage);

            // Skipped when there is no owner, or the owner has no manager.
            case DamageOwnerEvent ownerDamage when Owner is { Manager: not null }:
                // The caster's own `Damage`, called directly - no hostility test at all.
                return Owner.Damage(Scaled(ownerDamage.Damage, ownerDamage.VelocityBased), Owner, Position);

            case SoundEvent sound when Manager is { } manager:
                // A positional cue at the missile; the sound banks are content's.
                manager.RaiseCue(this, new SoundCue(sound.Cue, sound.Banks, at ?? Position, Heading, sound.Magnitude));
                return DamageResult.None;

            case EffectEvent effect when Manager is { } manager:
                // `worldAligned`: the thing faces up instead of along the missile.
                manager.RaiseCue(this, new ItemEffectCue(effect.Effect, at ?? Position,
                    effect.WorldAlign ? Vector3.UnitY : Heading, effect.Follow && !dead, this));
                return DamageResult.None;

            case BlastEvent blast when Manager is { } manager:
                return Spells.Blasts.Full(manager, world, Owner, this, blast.Radius, at ?? Position, blast.Damage, this);

            case DecalEvent decal:
                // A flat patch on the ground just below the burn, only where that ground faces upwards enough.
                var motion = !Body.IsRemoved && !world.IsDisposed ? Body.Velocity with { Y = 0f } : Vector3.Zero;
                // Looks down twice the radius: radius 0.5 checks 1 unit below.
                if (!Body.IsRemoved && !world.IsDisposed
                    && world.CastSegment(at ?? Position, (at ?? Position) - new Vector3(0f, 2f * radius, 0f), Body, true) is { } hit)
                {
                    // Normal.Y above 0.7 means ground tilted less than about 46 degrees.
                    if (hit.Normal.Y > 0.7f)
                    {
                        Manager?.RaiseCue(this, new DecalCue(decal.Decal, hit.Position, hit.Normal,
                            motion.LengthSquared() > 1e-12f ? Vector3.Normalize(motion) : Vector3.Zero, decal.Scale));
                    }
                }

                return DamageResult.None;

            case RemoveEvent remove:
                // It dies once its bounces are spent.
                var left = bouncesLeft.TryGetValue(remove, out var stored) ? stored : remove.Bounces;
                if (left <= 0)
                {
                    Kill();
                }

                // Keeps counting below zero after death; Kill does nothing the second time.
                bouncesLeft[remove] = left - 1;
                return DamageResult.None;

            default:
                return DamageResult.None;
        }
    }

    /// <summary>Reads a damage by its speed, where it says so.</summary>
    private DamageEntry Scaled(DamageEntry damage, bool velocityBased) =>
        !velocityBased ? damage : damage with { Amount = damage.Amount * Body.Velocity.Length() / FullSpeed };

    /// <summary>Which way it is facing, for the cues that ride along with it: where it is going.</summary>
    private Vector3 Heading => !Body.IsRemoved && !world.IsDisposed
        ? FacesVelocity && Body.Velocity.LengthSquared() > 1e-12f
            ? Vector3.Normalize(Body.Velocity)
            : Vector3.Transform(-Vector3.UnitZ, Body.Orientation)
        : -Vector3.UnitZ;

    private ContactResponse OnContact(in Contact contact)
    {
        // A dead missile no longer responds to contact.
        if (dead)
        {
            return ContactResponse.Gone;
        }

        // A mesh owned by an entity is treated as a hit on that entity.
        if (contact.OtherMesh is { Owner: Entity struckMesh })
        {
            return Meet(struckMesh);
        }

        if (contact.OtherMesh is not null)
        {
            // A mesh that carries no entity: it only counts as a collision.
            if (!collided)
            {
                collided = true;
                collisionSpeed = MathF.Max(collisionSpeed, Body.Velocity.LengthSquared());
            }

            return ContactResponse.BounceOff;
        }

        if (contact.OtherBody?.Tag is not Entity entity)
        {
            collided = true;
            collisionSpeed = MathF.Max(collisionSpeed, Body.Velocity.LengthSquared());
            return ContactResponse.BounceOff;
        }

        return Meet(entity);
    }

    private ContactResponse Meet(Entity entity)
    {
        // The owner is only hit where the missile may hit its caster; the dead, the undamageable, the ethereal, missiles of
        // the same owner and things still being passed through are not hit at all.
        if ((!ReferenceEquals(entity, Owner) || CanHitOwner)
            && !entity.IsDead
            && entity.IsDamageable
            && entity is not Character { IsEthereal: true }
            && (entity is not Missile own || !ReferenceEquals(own.Owner, Owner))
            && !passed.TryGetValue(entity, out var _))
        {
            // Falls through to the hit below - the same code runs whether this is a first strike or a fresh one.
        }
        else
        {
            return ContactResponse.Gone;
        }

        // Within StrikeMemory (0.25 s) of a strike, no events fire again.
        if (struck.TryGetValue(entity, out var _))
        {
            // Still struck: only a piercing missile passes; any other - and anything off a shield - bounces off without
            // firing again.
            return entity is IShield || !Piercing ? ContactResponse.BounceOff : ContactResponse.Gone;
        }

        // Fires the events for touching the body, with it as the target.
        var checking = new EventContext(EventTrigger.Killed);
        var result = Fire(checking, entity);
        // Passing through: the entity is remembered for PassMemory (5 s), so a bounce cannot bring
        // it back.
        if (result.HasFlag(DamageResult.OverKilled) || result.HasFlag(DamageResult.Pierced))
        {
            if (!result.HasFlag(DamageResult.Pierced))
            {
                // Overkill without piercing keeps 90% of the velocity and adds 30% of the speed
                // pointing away from the entity. At speed 20 that is 6 units outward. It is
                // applied next Update.
                var speed = Body.Velocity.Length();
                var recoil = Body.Position - entity.Position;
                pendingVelocity = (recoil.LengthSquared() > 1e-12f
                    ? Vector3.Normalize(recoil) * speed * 0.3f
                    : Vector3.Zero) + Body.Velocity * 0.9f;
            }

            passed[entity] = PassMemory;
            return ContactResponse.Gone;
        }

        struck[entity] = StrikeMemory;
        // Shields, deflections and hits bounce the missile; anything else lets it through.
        return entity is IShield || result.HasFlag(DamageResult.Deflected) || result.HasFlag(DamageResult.Hit)
            ? ContactResponse.BounceOff
            : ContactResponse.Gone;
    }

    protected internal override void OnAdded()
    {
        if (Body.IsRemoved)
        {
            throw new InvalidOperationException("a removed missile cannot be added again; throw a new one");
        }
    }

    protected internal override void OnRemoved()
    {
        if (!world.IsDisposed && !Body.IsRemoved)
        {
            // Saved before removal, so Position and Transform still report where it was.
            lastPosition = Body.Position;
            world.Remove(Body);
        }
    }

    /// <summary>One per missile, so the body needs no closure.</summary>
    private sealed class Contacts(Missile owner) : IContactListener
    {
        public ContactResponse OnContact(PhysicsBody body, in Contact contact) => owner.OnContact(contact);
    }
}
