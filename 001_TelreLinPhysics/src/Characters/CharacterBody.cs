using System.Collections.Generic;
using System.Numerics;

namespace TelreLin.Physics.Characters;

/// <summary>
/// A character's movement and contact behaviour around a physics body.
/// </summary>
public sealed class CharacterBody
{
    /// <summary>
    /// The least upward normal component a contact needs to count as ground.
    /// </summary>
    public const float GroundSlope = 0.7f;

    /// <summary>
    /// Normals flatter than this count as walls when a push drives the
    /// character into them.
    /// </summary>
    private const float WallSlope = 0.3f;

    /// <summary>
    /// Gap after the coming step above which a contact is left to the solver
    /// untouched.
    /// </summary>
    public const float ContactTolerance = 0.05f;

    /// <summary>
    /// sinceGround as it stood before a jump overwrote it this step. It decides whether a heavier
    /// character can knock the pusher down.
    /// </summary>
    private float sinceGroundBeforeStep;

    /// <summary>
    /// Largest closing speed into a mesh while airborne and not jumping; null when there is none.
    /// </summary>
    private float? impactSpeed;


    /// <summary>
    /// Set when a push drives this character into a wall or into a heavier character.
    /// </summary>
    private bool knockedDownSelf;

    /// <summary>
    /// Depth of the deepest liquid contact point above the feet; null when there is none.
    /// </summary>
    private float? liquidDepth;

    /// <summary>
    /// Liquid material of that deepest contact, or 0 when its mesh has no surface.
    /// </summary>
    private int liquidMaterial;

    /// <summary>
    /// ORed across ground contacts, so a single slippery one marks the step.
    /// </summary>
    private bool iceThisStep;

    /// <summary>The grace <see cref="IsTouchingGround"/> allows after losing a contact.</summary>
    public const float GroundGrace = 0.2f;

    /// <summary>
    /// What a jump keeps the body off the ground for. Under this,
    /// <see cref="GroundGrace"/> would keep reporting ground and the next
    /// <see cref="Walk"/> would put the added upward speed right back.
    /// </summary>
    private const float LiftOffTimer = 0.3f;

    /// <summary>
    /// How high above <see cref="Conditions.FlyGround"/> flying characters hold.
    /// </summary>
    public const float FlyHeight = 2f;

    /// <summary>
    /// Mostly compared against squared lengths, so lengths under 0.001 count as zero.
    /// </summary>
    private const float Epsilon = 1e-6f;

    private readonly PhysicsWorld world;

    // Movement as set: a horizontal direction, at most unit length.
    private Vector3 movement;
    private float maxSpeed;

    // Velocity from pushes and jumps, added on the next step.
    private Vector3 pendingVelocity;

    // Velocity added once on the next step, less what the body already
    // moves its way.
    private Vector3 extraForce;

    // Seconds since contact with the ground was last kept.
    private float sinceGround;

    // A jump is leaving the ground even if the contact has not broken yet.
    private bool leavingGround;

    /// <summary>
    /// The share of its velocity a fully submerged body keeps per second;
    /// also how fast a push wears off on slippery ground.
    /// </summary>
    public const float WaterDamping = 0.1f;

    /// <summary>
    /// Picks collide, pass through or ignore for each contact, and records ground, impacts, liquid
    /// and knockdowns along the way. Liquid and ignored bodies return before anything else is
    /// recorded.
    /// </summary>
    private ContactResponse OnContact(in Contact contact)
    {
        if (contact.Liquid)
        {
            // Example: center Y 2, radius 0.5, length 1 puts the feet at Y 1, so a contact point
            // at Y 1.4 is 0.4 deep.
            var depth = contact.Point.Y - (Body.Position.Y + HeightOffset);
            if (!liquidDepth.HasValue || depth > liquidDepth.Value)
                (liquidDepth, liquidMaterial) = (depth, contact.OtherMesh?.Surface?.LiquidMaterial ?? 0);
            // Liquid never blocks movement.
            return ContactResponse.Ignore;
        }

        // Without the null check, a contact with no other body would match an unset IgnoredBody
        // and be ignored.
        if (contact.OtherBody is not null && contact.OtherBody == IgnoredBody)
            return ContactResponse.Ignore;
        // Null unless the other body belongs to a character.
        var other = (contact.OtherBody?.Listener as Contacts)?.Owner;

        // Intangible characters pass through everything but meshes.
        if (contact.OtherMesh is null && (Conditions.IsIntangible || other?.Conditions.IsIntangible == true))
            return ContactResponse.Ignore;

        // Coming apart: if the two separate during the next step anyway,
        // leave the contact to the solver and count it neither as ground nor
        // as a hit.
        if (GapAfterStep(in contact) > ContactTolerance)
            return ContactResponse.Collide;

        // Speed into the other side. The normal points toward this body, so a fall at 5 onto an
        // upward normal gives 5.
        var against = Vector3.Dot(Body.Velocity, -contact.Normal);

        var response = ContactResponse.Collide;
        if (other is not null)
        {
            // Noted even when the contact ends up passing through; each character is kept once.
            Note(touched, other);

            // A character walks through a much lighter one that is not a
            // player, knocking it down when moving into it.
            if (WalksThrough(other))
            {
                response = ContactResponse.PassThrough;
                if (against > 0) KnockDown(other);
            }
        }

        var hit = contact.OtherMesh is not null;
        if (hit)
        {
            // The fastest impact is kept; landings while on ground or jumping do not count.
            if (!IsTouchingGround && !IsJumping && !Conditions.IgnoresImpacts && against > 0)
                impactSpeed = MathF.Max(impactSpeed ?? 0f, against);
            // Ice comes from the mesh's surface, not from its material.
            if (contact.Normal.Y > GroundSlope)
            {
                iceThisStep |= contact.OtherMesh.Surface is { Slippery: true };
                OnGround(contact.Normal, contact.OtherMesh.Material);
            }
        }
        else if (other is null && contact.OtherBody is not null && contact.Normal.Y > GroundSlope)
        {
            // A ground patch with no mesh behind it. No triangle, so no material.
            OnGround(contact.Normal, 0);
        }

        // Pushes and lift-offs return early, so the standing-still rule below never applies to
        // them.
        if (IsPushed || leavingGround)
        {
            if (other is not null)
            {
                // A knocked-down character is swept aside even when the pusher is not moving into
                // it.
                if (against > 0 || other.Conditions.IsKnockedDown)
                {
                    // Equal mass counts as lighter.
                    if (other.Body.Mass <= Body.Mass)
                    {
                        // A character the pusher is driven into: knock it
                        // down, pass through.
                        KnockDown(other);
                        response = ContactResponse.PassThrough;
                    }
                    // A heavier one knocks the pusher down instead, if the
                    // pusher was on the ground before the step.
                    else if (sinceGroundBeforeStep <= GroundGrace && Conditions.CanBeKnockedDown)
                        knockedDownSelf = true;
                }
            }
            // Pushed into a wall.
            else if (hit && against > 0 && MathF.Abs(contact.Normal.Y) < WallSlope && Conditions.CanBeKnockedDown)
                knockedDownSelf = true;

            // May still be PassThrough from the walk-through rule above.
            return response;
        }

        // Standing still means a flat speed under 0.001.
        if (other is not null && IsTouchingGround && Flat(Body.Velocity).LengthSquared() < Epsilon
            && !other.WalksThrough(this))
        {
            // Standing still on the ground: let the other character pass,
            // unless it walks through this one anyway.
            response = ContactResponse.PassThrough;
        }
        return response;
    }

    /// <summary>Whether this body walks through <paramref name="small"/>: a non-player under half its mass.</summary>
    private bool WalksThrough(CharacterBody small)
        => !small.Conditions.IsPlayer && small.Body.Mass < Body.Mass * 0.5f;

    /// <summary>
    /// How far the closest point of this contact will sit above the other
    /// surface after the coming step, with nothing else changing it between
    /// now and then. Positive means they separate.
    /// </summary>
    private float GapAfterStep(in Contact contact)
    {
        // What the bodies do on their own between now and the next solve:
        // gravity moves both bodies it affects alike.
        var dt = world.Settings.Gravity * stepTime;
        // One step of gravity goes only to bodies it affects, so a flying or static side keeps its
        // velocity.
        var velocity = Body.Velocity + (Body.AffectedByGravity ? dt : Vector3.Zero);
        var otherVelocity = contact.OtherBody is { } other
            ? other.Velocity + (other.AffectedByGravity ? dt : Vector3.Zero)
            : Vector3.Zero;
        // Example: penetration 0.01, step 1/60, separating at 3 along the normal gives -0.01 +
        // 0.05 = 0.04. That is under ContactTolerance, so the contact is still handled.
        return -contact.Penetration + stepTime * Vector3.Dot(velocity - otherVelocity, contact.Normal);
    }

    /// <summary>
    /// Resets the grace timer. LastPositionOnGround only follows living characters.
    /// </summary>
    private void OnGround(Vector3 normal, int material)
    {
        sinceGround = 0;
        GroundNormal = normal;
        GroundMaterial = material;
        if (Conditions.IsAlive) LastPositionOnGround = Body.Position;
    }

    private void KnockDown(CharacterBody other)
    {
        // Characters that cannot be knocked down are never listed.
        if (other.Conditions.CanBeKnockedDown) Note(knockedDown, other);
    }

    private static void Note(List<CharacterBody> list, CharacterBody body)
    {
        // Keeps each character at most once per list.
        if (!list.Contains(body)) list.Add(body);
    }

    /// <summary>Characters this one's contacts knocked down.</summary>
    private readonly List<CharacterBody> knockedDown = [];

    /// <summary>Characters this one touched.</summary>
    private readonly List<CharacterBody> touched = [];

    /// <summary>
    /// The latest BeforeStep dt, used by GapAfterStep; 1/60 until the first step.
    /// </summary>
    private float stepTime = 1 / 60f;

    private Vector3 wantedDirection = -Vector3.UnitZ;
    private float speedMultiplier = 1f;
    private float slow = 1f;

    /// <summary>
    /// Never null; the setter rejects null.
    /// </summary>
    private CharacterConditions conditions = CharacterConditions.Default;

    // Pushes made while the world is stepping, with their lift-off thresholds.
    private readonly List<(Vector3 Velocity, float LiftOff)> staged = [];

    /// <summary>Which way the body is turned.</summary>
    public Vector3 Facing { get; private set; } = -Vector3.UnitZ;

    /// <summary>When false, walking does not change the velocity.</summary>
    public bool AllowMove { get; set; } = true;

    /// <summary>When false, walking does not turn the facing.</summary>
    public bool AllowRotate { get; set; } = true;

    /// <summary>
    /// Whether the body had ground contact within <see cref="GroundGrace"/>,
    /// or is levitating. False right after a jump.
    /// </summary>
    public bool IsTouchingGround { get; private set; } = true;

    /// <summary>The ground's normal as of the latest ground contact.</summary>
    public Vector3 GroundNormal { get; private set; } = Vector3.UnitY;

    /// <summary>Adds a capsule body for the character to <paramref name="world"/> at <paramref name="position"/>.</summary>
    public CharacterBody(PhysicsWorld world, Vector3 position, CharacterShape shape)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(shape);
        // Validated before the body is added, so a bad shape leaves the world unchanged.
        shape.Validate();

        this.world = world;
        Shape = shape;

        // Undamped and unrotating, since BeforeStep sets the velocity itself.
        Body = world.AddBody(new CapsuleShape(shape.Radius, shape.Length), position, shape.Mass,
            BodyOptions.LockRotation | BodyOptions.NeverSleeps | BodyOptions.Undamped);
        // Contacts neither drag nor bounce the velocity BeforeStep sets.
        Body.Friction = 0;
        Body.Restitution = 0;
        // Flying bodies hold their height through FlyGround in BeforeStep instead of through
        // gravity.
        Body.AffectedByGravity = !shape.Flies;
        // Routes every contact of the body into OnContact.
        Body.Listener = new Contacts(this);
        Body.PassesPassableMeshes = true;
        Body.FeelsLiquids = true;
        MaxSpeed = shape.Speed;
        // Seeded so it holds a position before any ground contact.
        LastPositionOnGround = position;
    }

    /// <summary>The engine body behind the character.</summary>
    public PhysicsBody Body { get; }

    /// <summary>The shape the body was sized from.</summary>
    public CharacterShape Shape { get; private set; }

    /// <summary>Signed distance from the capsule center to its feet.</summary>
    public float HeightOffset
        => -(Shape.Radius + 0.5f * Shape.Length);

    /// <summary>What the body is allowed to do right now.</summary>
    public CharacterConditions Conditions
    {
        get => conditions;
        set => conditions = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Intended direction of movement, horizontal only. A vector longer than
    /// 1 is cut to unit length; a shorter one walks slower than
    /// <see cref="MaxSpeed"/>.
    /// </summary>
    public Vector3 Movement
    {
        get => movement;
        set
        {
            // Y is dropped first, so the length measured is the horizontal one.
            var v = Flat(Vectors.ThrowIfNotFinite(value, nameof(Movement)));
            var length = v.Length();
            // u = max(|x|, |y|, |z|); v / (u * len(v / u)), so it cannot overflow
            if (float.IsInfinity(length))
            {
                // Example: (3e38, 0, 3e38) has an infinite length but comes out as about (0.707,
                // 0, 0.707).
                v = Unit(v);
                length = 1f;
            }

            // A near-zero vector stops movement but keeps the last wanted direction.
            if (length * length > Epsilon)
            {
                wantedDirection = v / length;
                // Longer than 1 is cut to unit length; shorter keeps its length, so 0.5 walks at
                // half speed.
                movement = length > 1 ? wantedDirection : v;
            }
            else
            {
                movement = Vector3.Zero;
                // Stopping clears IsMoving at once, without waiting for the next step.
                IsMoving = false;
            }
        }
    }

    /// <summary>
    /// The direction the facing turns toward while walking; also set by
    /// <see cref="Movement"/> and <see cref="Face"/>.
    /// </summary>
    public Vector3 WantedDirection
    {
        get => wantedDirection;
        set
        {
            var v = Flat(Vectors.ThrowIfNotFinite(value, nameof(WantedDirection)));
            // Too short a vector is ignored and the last direction is kept.
            if (v.LengthSquared() > Epsilon) wantedDirection = Unit(v);
        }
    }

    /// <summary>
    /// Sets <see cref="Facing"/> and <see cref="WantedDirection"/> at once.
    /// </summary>
    public void Face(Vector3 direction)
    {
        var v = Flat(Vectors.ThrowIfNotFinite(direction, nameof(direction)));
        if (v.LengthSquared() > Epsilon) Facing = wantedDirection = Unit(v);
    }

    /// <summary>
    /// Top walking speed on flat ground.
    /// </summary>
    public float MaxSpeed
    {
        get => maxSpeed;
        set => maxSpeed = NonNegative(value, nameof(MaxSpeed));
    }

    /// <summary>
    /// A factor on <see cref="MaxSpeed"/>, clamped to 0 through 100.
    /// </summary>
    public float SpeedMultiplier
    {
        get => speedMultiplier;
        // Clamp would return NaN unchanged, so NaN is rejected first.
        set => speedMultiplier = float.IsNaN(value)
            ? throw new ArgumentOutOfRangeException(nameof(SpeedMultiplier), value, "not a number")
            : Math.Clamp(value, 0, 100);
    }

    /// <summary>
    /// A factor on the walking acceleration, taken back to 1 after every
    /// step.
    /// </summary>
    public float Slow
    {
        get => slow;
        set => slow = NonNegative(value, nameof(Slow));
    }

    /// <summary>When true, walking turns the facing away from <see cref="WantedDirection"/>.</summary>
    public bool RunBackward { get; set; }

    /// <summary>
    /// True while a push drives the body instead of walking.
    /// </summary>
    public bool IsPushed { get; private set; }

    /// <summary>
    /// True from Jump until the first walking step after it. While set, airborne impacts are not
    /// recorded and that first step keeps its upward speed.
    /// </summary>
    public bool IsJumping { get; private set; }

    /// <summary>True while walking drove the body on its own, not while being pushed.</summary>
    public bool IsMoving { get; private set; }

    /// <summary>
    /// The material of the ground the body last stood on, or null before the
    /// first contact. Refreshed from the same contact <see cref="GroundNormal"/> is.
    /// </summary>
    public int? GroundMaterial { get; private set; }

    /// <summary>
    /// A body whose contacts with this one are ignored.
    /// </summary>
    public PhysicsBody? IgnoredBody { get; set; }

    /// <summary>
    /// Whether any part of the capsule is in liquid.
    /// </summary>
    public bool IsInWater { get; private set; }

    /// <summary>How deep the capsule is in liquid.</summary>
    public float WaterDepth { get; private set; }

    /// <summary>
    /// The material of the liquid the body is in, or null.
    /// </summary>
    public int? LiquidMaterial { get; private set; }

    /// <summary>
    /// True while the ground last stood on is slippery.
    /// </summary>
    public bool IsOnIce { get; private set; }

    /// <summary>True while touching ground that is not ice.</summary>
    public bool IsTouchingSolidGround => IsTouchingGround && !IsOnIce;

    /// <summary>Where the body last stood on ground while alive.</summary>
    public Vector3 LastPositionOnGround { get; private set; }


    /// <summary>
    /// Kicks the body from outside: <paramref name="impulse"/> divided by
    /// <see cref="Body"/>'s mass is added to the velocity on the next step.
    /// While the world is stepping the push is staged.
    /// </summary>
    public void Push(Vector3 impulse) => PushVelocity(impulse / Body.Mass, 0.5f);

    /// <summary>
    /// Kicks the body with a velocity rather than an impulse. It takes more
    /// upward speed than an impulse to leave the ground.
    /// </summary>
    public void PushVelocity(Vector3 velocity) => PushVelocity(velocity, 2.7f);

    /// <summary>
    /// Entangled characters take no pushes. During a world step the push waits in staged.
    /// </summary>
    private void PushVelocity(Vector3 velocity, float liftOff)
    {
        if (Conditions.IsEntangled) return;
        Vectors.ThrowIfNotFinite(velocity, nameof(velocity));
        if (world.IsStepping) staged.Add((velocity, liftOff));
        else
        {
            pendingVelocity += velocity;
            IsPushed = true;
            // Tests the summed pending Y, so two 0.3 impulse pushes reach 0.6 and pass the 0.5
            // threshold together.
            leavingGround |= pendingVelocity.Y > liftOff;
        }
    }

    /// <summary>Drops pending and staged pushes.</summary>
    public void CancelPush()
    {
        var v = Vector3.Zero;
        pendingVelocity = v;
        IsPushed = leavingGround = false;
        staged.Clear();
    }

    /// <summary>
    /// Ends the step: takes what this step's contacts recorded (ground ice, liquid, impacts,
    /// knock-downs and touches) into the body's state and the report, and the pushes staged
    /// during the step into the next one.
    /// </summary>
    public CharacterReport AfterStep()
    {
        // A ground contact this step reset the timer; only then is the ice of the ground known anew.
        if (sinceGround == 0) IsOnIce = iceThisStep;
        IsInWater = liquidDepth.HasValue;
        WaterDepth = MathF.Max(liquidDepth ?? 0, 0);
        LiquidMaterial = liquidDepth.HasValue ? liquidMaterial : null;

        var report = impactSpeed is null && !knockedDownSelf && knockedDown.Count == 0 && touched.Count == 0
            ? CharacterReport.Quiet
            : new CharacterReport(impactSpeed, knockedDownSelf, [.. knockedDown], [.. touched]);
        (impactSpeed, knockedDownSelf, liquidDepth, iceThisStep) = (null, false, null, false);
        knockedDown.Clear();
        touched.Clear();
        TakeStagedPushes();
        return report;
    }

    private void TakeStagedPushes()
    {
        foreach (var (velocity, liftOff) in staged)
        {
            pendingVelocity += velocity;
            IsPushed = true;
            leavingGround |= pendingVelocity.Y > liftOff;
        }
        staged.Clear();
    }

    /// <summary>
    /// Changes the capsule under the body in place, keeping its feet where
    /// they are.
    /// </summary>
    public void Reshape(float radius, float length)
    {
        var s = Shape with {Radius = radius, Length = length};
        // Validated before the body changes, so an invalid size leaves it as it was.
        s.Validate();
        // How far the feet would rise if the center stayed put. Example: radius 0.5, length 1 to
        // radius 0.4, length 0.8 gives 0.1 + 0.1 = 0.2.
        var diff = (Shape.Length - length) / 2f + (Shape.Radius - radius);
        Body.Reshape(new CapsuleShape(radius, length));
        Body.Position -= new Vector3(0, diff, 0);

        // Assigned last, because diff above reads the old size.
        Shape = s;
    }

    /// <summary>
    /// Leaves the ground with <paramref name="velocity"/>, applied on the
    /// next step in place of the current velocity; <see cref="IsTouchingGround"/>
    /// is then dropped for <see cref="LiftOffTimer"/>. Fails unless on the
    /// ground and free to move.
    /// </summary>
    public bool Jump(Vector3 velocity)
    {
        // leavingGround blocks a second jump before the next step applies the first.
        if (Conditions.IsEntangled || !IsTouchingGround || leavingGround || !AllowMove) return false;
        // Added to the pending velocity, so a push queued in the same step adds to the jump.
        pendingVelocity += Vectors.ThrowIfNotFinite(velocity, nameof(velocity));
        IsJumping = true;
        leavingGround = true;
        // The jump replaces the current velocity.
        Body.Velocity = Vector3.Zero;
        return true;
    }

    /// <summary>
    /// Sets a velocity added once on the next step, less the share of it the
    /// body already moves along.
    /// </summary>
    public void AddExtraForce(Vector3 force)
    {
        // Ignored while SpeedMultiplier is about zero. A later call replaces the force rather than
        // adding to it.
        if (!Conditions.IsEntangled && speedMultiplier > Epsilon)
            extraForce = Vectors.ThrowIfNotFinite(force, nameof(force));
    }

    /// <summary>
    /// Drives the body for the coming step: a pending jump or push, otherwise
    /// walking by <see cref="Movement"/>. <paramref name="dt"/> is the step length.
    /// </summary>
    public void BeforeStep(float dt)
    {
        // The negated test also rejects NaN.
        if (!(dt > 0) || !float.IsFinite(dt)) throw new ArgumentOutOfRangeException(nameof(dt), dt, "the time step must be positive");

        var velocity = Body.Velocity;
        stepTime = dt;

        if (Shape.Flies)
        {
            // Flying keeps the grace timer at zero, so flying bodies always walk.
            sinceGround = 0;
            // A spring toward FlyHeight with light damping. Example: ground 0, still at Y 1, the Y
            // speed rises by 0.2 * (0 + 2 - 1) = 0.2.
            if (conditions.FlyGround is { } ground) velocity.Y += GroundGrace * (ground + FlyHeight - Body.Position.Y) - 0.02f * velocity.Y;
        }
        else
        {
            sinceGround += dt;
        }
        // Levitating counts as ground however long it has been since the last contact.
        IsTouchingGround = sinceGround <= GroundGrace || conditions.IsLevitating;
        // Taken before a lift-off overwrites sinceGround, so this step's contacts see whether the
        // body stood on ground.
        sinceGroundBeforeStep = sinceGround;

        velocity += pendingVelocity;
        pendingVelocity = Vector3.Zero;

        var moving = false;
        // Lift-off skips walking and push damping. LiftOffTimer 0.3 is past GroundGrace 0.2, so
        // ground returns only once a ground contact resets the timer.
        if (leavingGround)
        {
            sinceGround = LiftOffTimer;
            IsTouchingGround = false;
            leavingGround = false;
        }
        else if (IsPushed) velocity = Pushed(velocity, dt);
        else if (IsTouchingGround) velocity = Walk(velocity, dt, out moving);

        // Applied after walking, so grip does not cancel it this step.
        velocity = WithExtraForce(velocity);

        // Liquid damps the velocity on every axis, more the deeper the body is.
        if (IsInWater) velocity *= MathF.Pow(MathF.Max(MathF.Pow(Math.Clamp(1f - WaterDepth, 0, 1f), 100), WaterDamping), dt);

        // Slow lasts one step; callers set it again every step.
        Slow = 1;
        IsMoving = moving;
        Body.Velocity = velocity;
    }

    /// <summary>Grease, levitation or ice ask the walking for sliding rather than grip.</summary>
    private bool Slippery
        => Conditions.IsOnGrease || Conditions.IsLevitating || IsOnIce;

    /// <summary>
    /// Speed multiplier at a submerged <paramref name="depth"/>: halved at a
    /// depth of 1 and below.
    /// </summary>
    public static float Wading(float depth)
        => Math.Clamp(1f - 0.5f * depth, 0.5f, 1f);

    /// <summary>
    /// Airborne pushes keep their velocity; only ground contact wears them off.
    /// </summary>
    private Vector3 Pushed(Vector3 velocity, float dt)
    {
        if (IsTouchingGround)
        {
            if (Conditions.IsKnockedDown)
            {
                // A knocked-down body stops as soon as it lands.
                IsPushed = false;
                velocity = Vector3.Zero;
            }
            else
            {
                // The push wears off, slower on slippery ground.
                velocity *= MathF.Pow(Slippery ? WaterDamping : 0.02f, dt);
                // Upward speed is dropped on the ground so a push cannot lift the body off it.
                velocity.Y = MathF.Min(velocity.Y, 0);
                // The push ends below about 0.57 of MaxSpeed, the square root of 0.33, and walking
                // takes over.
                IsPushed = velocity.LengthSquared() >= MaxSpeed * MaxSpeed * 0.33f;
            }
        }

        // Turn to face against the push.
        var facing = -Flat(velocity);
        // Turning per step is TurnSpeed * dt, capped at a full turn in Turn.
        if (facing.LengthSquared() > Epsilon) Facing = Turn(Facing, Vector3.Normalize(facing), Conditions.TurnSpeed * dt);
        return velocity;
    }

    private Vector3 Walk(Vector3 velocity, float dt, out bool moving)
    {
        // With grip, walking sets the horizontal velocity outright; on
        // slippery ground it is kept and only steered.
        if (!Slippery)
        {
            velocity.X = 0;
            velocity.Z = 0;
        }

        // Upward speed loses 20% per walking step, except on the first one after a jump.
        if (!Shape.Flies && !IsJumping && velocity.Y > 0) velocity.Y *= 0.8f;
        IsJumping = false;
        IsPushed = false;

        // Example: MaxSpeed 5, multiplier 1, depth 0.6 gives 5 * (1 - 0.3) = 3.5.
        var targetSpeed = MaxSpeed * speedMultiplier * (IsInWater ? Wading(WaterDepth) : 1);
        // The flat gap to the target, so on grip one step reaches the target exactly.
        var acceleration = Flat(movement * targetSpeed - velocity);
        // On slippery ground only dt of the gap closes per step, for example 1/60 of it.
        if (Slippery) acceleration *= MathF.Min(dt, 1);
        acceleration *= Slow;

        moving = false;
        if (AllowMove)
        {
            velocity += acceleration;
            moving = Flat(velocity).LengthSquared() >= Epsilon;
        }

        if (AllowRotate)
        {
            // RunBackward turns the back toward the wanted direction.
            Facing = Turn(Facing, RunBackward ? -wantedDirection : wantedDirection, Conditions.TurnSpeed * dt);
        }

        return velocity;
    }

    /// <summary>
    /// Adds the extra force to <paramref name="velocity"/>, less the share
    /// of it the velocity already goes along.
    /// </summary>
    private Vector3 WithExtraForce(Vector3 velocity)
    {
        if (extraForce.LengthSquared() <= Epsilon) return velocity;

        var riding = extraForce;
        if (velocity.LengthSquared() > Epsilon)
        {
            var strength = riding.Length();
            // Example: force 4 along X with velocity 2 along X gives 1 - 8/16 = 0.5, so 2 is
            // added. A velocity of 4 or more that way adds nothing; an opposing velocity gets the
            // full force.
            riding *= Math.Clamp(1f - Vector3.Dot(riding / strength, velocity / strength), 0, 1);
        }
        // Used once, then cleared.
        extraForce = Vector3.Zero;
        return velocity + riding;
    }

    /// <summary>
    /// Steers the facing toward the target yaw by the fraction given.
    /// </summary>
    internal static Vector3 Turn(Vector3 facing, Vector3 target, float share)
    {
        var yaw = Quaternion.Lerp(Yaw(facing), Yaw(target), Math.Clamp(share, 0, 1));
        var turned = Flat(Vector3.Transform(-Vector3.UnitZ, yaw));
        // A degenerate result keeps the old facing.
        return turned.LengthSquared() > Epsilon ? Vector3.Normalize(turned) : facing;
    }

    /// <summary>
    /// A facing of -Z maps to zero yaw.
    /// </summary>
    private static Quaternion Yaw(Vector3 forward)
        => Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.Atan2(-forward.X, -forward.Z));

    private static Vector3 Flat(Vector3 v)
        => new(v.X, 0f, v.Z);

    /// <summary>
    /// v / (u * len(v / u)) with u the largest absolute component, so every
    /// reciprocal step in between stays representable.
    /// </summary>
    private static Vector3 Unit(Vector3 v)
    {
        var u = MathF.Max(MathF.Abs(v.X), MathF.Max(MathF.Abs(v.Y), MathF.Abs(v.Z)));
        return Vector3.Normalize(v / u);
    }

    private static float NonNegative(float value, string name)
        => float.IsFinite(value) && value >= 0 ? value : throw new ArgumentOutOfRangeException(name, value, "must not be negative");

    /// <summary>
    /// Owner lets one character find another through a contact's listener.
    /// </summary>
    private sealed class Contacts(CharacterBody owner) : IContactListener
    {
        public CharacterBody Owner => owner;
        public ContactResponse OnContact(PhysicsBody body, in Contact contact) => owner.OnContact(in contact);
    }
}
