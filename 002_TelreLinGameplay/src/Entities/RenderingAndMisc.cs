using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Props;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Entities;

/// <summary>
/// Frog Monster's tongue. It emerges from the mouth before moving on its own
/// velocity, so it is a rolled shape rather than a world-query ray.
/// </summary>
public sealed class FrogTongue : Entity
{
    /// <summary>Outward tongue speed, in metres per second.</summary>
    public const float ShootSpeed = 60f;
    /// <summary>Return speed after the tongue drags a character, in metres per second.</summary>
    public const float DragSpeed = 30f;
    /// <summary>Return speed without a caught character, in metres per second.</summary>
    public const float ReturnSpeed = 80f;
    /// <summary>Rolled tongue tip radius, in metres.</summary>
    public const float TipRadius = 0.5f;
    /// <summary>Tongue mass, in kilograms.</summary>
    public const float Mass = 4f;
    /// <summary>Maximum age of the tongue, in seconds.</summary>
    public const float Lifetime = 5f;
    /// <summary>Factor applied to the vertical component of the launch direction.</summary>
    public const float Droop = -0.5f;
    /// <summary>Horizontal distance beyond which a dragged character is pulled back level.</summary>
    public const float LevelPull = 2f;
    /// <summary>Pack effect spawned at the single level-hit contact point.</summary>
    public const string HitEffect = "generic_dust";
    private readonly PhysicsWorld world;
    private readonly float maxLengthSquared;
    private Vector3 lastPosition;
    private bool dead;
    private bool struckLevel;
    private float age;
    private Character? letGo;

    /// <summary>
    /// Creates and immediately launches a tongue from the owner's mouth socket.
    /// </summary>
    public FrogTongue(PhysicsWorld world, Character owner, float maxLength)
    {
        this.world = world ?? throw new ArgumentNullException(nameof(world));
        Owner = owner ?? throw new ArgumentNullException(nameof(owner));
        if (!float.IsFinite(maxLength))
            throw new ArgumentOutOfRangeException(nameof(maxLength), maxLength, "must be finite");

        // The squared limit is compared against DistanceSquared, so no square root is taken each
        // update.
        maxLengthSquared = maxLength * maxLength;
        var frame = owner.MouthFrame;
        // The launch direction is the negated third row of the mouth frame, with the body facing
        // as fallback when that row is zero.
        var direction = -new Vector3(frame.M31, frame.M32, frame.M33);
        direction = direction.LengthSquared() > 1e-12f
            ? Vector3.Normalize(direction)
            : owner.Body.Facing;
        // Droop flips and halves the vertical part, so the launch vector is no longer unit length.
        // For example, (0, 0.6, 0.8) becomes (0, -0.3, 0.8), about 0.854 long, giving roughly 51
        // m/s instead of 60.
        direction.Y *= Droop;
        var flat = direction;
        flat.Y = 0;
        // A launch that is nearly straight up or down has no horizontal heading, and CreateWorld
        // needs a forward vector not parallel to UnitY, so the body facing is used instead.
        if (flat.LengthSquared() < 1e-6f) direction = owner.Body.Facing;

        var start = frame.Translation;
        var end = frame.Translation;
        Start = start;
        End = end;
        Orientation = Matrix4x4.CreateWorld(Start, direction, Vector3.UnitY);
        lastPosition = Start;
        Body = world.AddBody(new SphereShape(TipRadius), Start, Mass, BodyOptions.NeverSleeps);
        Body.Friction = 0.8f;
        Body.Restitution = 0.333f;
        Body.Tag = this;
        Body.Velocity = direction * ShootSpeed;
        Body.Listener = new Contacts(this);
    }

    /// <summary>Collision body at the tip.</summary>
    public PhysicsBody Body { get; }
    /// <summary>Frog that owns and retracts the tongue.</summary>
    public Character Owner { get; }
    /// <summary>Caught character, when present.</summary>
    public Character? Catch { get; private set; }
    /// <summary>Whether the tongue is retracting.</summary>
    public bool PullingBack { get; private set; }
    /// <summary>Current speed magnitude, in metres per second.</summary>
    public float Speed { get; private set; }
    /// <summary>Arc start, normally the mouth socket.</summary>
    public Vector3 Start { get; private set; }
    /// <summary>Arc end, normally the tongue tip.</summary>
    public Vector3 End { get; private set; }
    /// <summary>Yaw orientation from Start towards End.</summary>
    public Matrix4x4 Orientation { get; }
    /// <inheritdoc />
    public override Vector3 Position => !Body.IsRemoved && !world.IsDisposed ? Body.Position : lastPosition;
    /// <inheritdoc />
    public override Vector3 Velocity => !Body.IsRemoved && !world.IsDisposed ? Body.Velocity : Vector3.Zero;
    /// <inheritdoc />
    public override float Radius => TipRadius;
    /// <inheritdoc />
    public override bool IsDead => dead;
    /// <inheritdoc />
    public override bool IsRemovable => dead;
    /// <inheritdoc />
    public override bool IsDamageable => true;
    /// <inheritdoc />
    protected internal override IEnumerable<PhysicsBody> Bodies { get { yield return Body; } }
    /// <inheritdoc />
    public override DamageResult Damage(DamageEntry damage, Entity? attacker, Vector3 attackPosition)
    {
        // Only hits carrying the Damage flag with a positive amount make the tongue retract and
        // release its catch.
        if (damage.Attack.HasFlag(AttackProperties.Damage) && damage.Amount > 0f)
        {
            PullingBack = true;
            Speed = ReturnSpeed;
            Drop();
        }
        return DamageResult.None;
    }
    /// <summary>Removes the tongue at the next update.</summary>
    public void Kill() => dead = true;
    /// <inheritdoc />
    public override void Update(float dt)
    {
        if (dead || Body.IsRemoved || world.IsDisposed) return;
        age += dt;
        if (Owner.Manager is null || Owner.IsDead || age > Lifetime)
        {
            dead = true;
            return;
        }
        // The flag is set inside the contact callback. The cue is raised here, once per flagged
        // hit, and the flag is then cleared.
        if (struckLevel)
        {
            struckLevel = false;
            Manager?.RaiseCue(this, new WorldEffectCue(HitEffect, Body.Position, -Vector3.UnitZ));
        }
        Start = Owner.MouthFrame.Translation;
        End = Body.Position;
        // Spin is cleared every update so the rolled tip does not keep rotating.
        Body.AngularVelocity = Vector3.Zero;
        if (!PullingBack)
        {
            // While shooting, the velocity set at launch is left alone and only the length is
            // checked. The return speed depends on whether something is held.
            if (Vector3.DistanceSquared(Start, End) >= maxLengthSquared)
            {
                PullingBack = true;
                Speed = Catch is null ? ReturnSpeed : DragSpeed;
            }
            return;
        }
        var delta = Start - End;
        var distanceSquared = delta.LengthSquared();
        // While dragging and more than 2 m away horizontally (|X| + |Z|), the vertical pull is
        // dropped so the catch comes back level. For example, delta (1.5, 3, 1) sums to 2.5 and
        // becomes (1.5, 0, 1). distanceSquared was taken before this, so the end check still uses
        // the full 3D distance.
        if (Catch is not null && MathF.Abs(delta.X) + MathF.Abs(delta.Z) > LevelPull)
            delta.Y = 0;
        // Retraction ends once the tip is within 1 m of the mouth, since the squared distance is
        // compared against 1.
        if (distanceSquared <= 1f)
        {
            dead = true;
            return;
        }
        // Flattening can leave a zero vector when the mouth is straight above or below, so
        // Normalize is guarded.
        Body.Velocity = delta.LengthSquared() > 1e-12f ? Vector3.Normalize(delta) * Speed : Vector3.Zero;
        var catchTarget = Catch;
        if (catchTarget is not null)
        {
            // Any of these states releases the catch through Drop, which also stops it being
            // re-grabbed.
            if (catchTarget.IsDead || catchTarget.IsGripped || catchTarget.Manager is null
                || catchTarget.Statuses.Has(StatusEffects.Burning) || catchTarget.Statuses.Has(StatusEffects.Greased))
            {
                Drop();
                return;
            }
            // The caught character hangs 0.5 m plus its height offset below the tip, and its own
            // velocity is cleared so it does not drift.
            catchTarget.Body.Body.Position = Body.Position - new Vector3(0, 0.5f + catchTarget.Body.HeightOffset, 0);
            catchTarget.Body.Body.Velocity = Vector3.Zero;
        }
    }
    private ContactResponse OnContact(in Contact contact)
    {
        if (dead || contact.Liquid) return ContactResponse.Ignore;
        var hit = contact.OtherBody?.Tag as Character;
        if (hit is not null)
        {
            // Only one catch at a time. The owner and the last released character are never
            // grabbed, so a freed target is not re-caught at once.
            if (Catch is not null || ReferenceEquals(hit, Owner) || ReferenceEquals(hit, letGo)) return ContactResponse.Ignore;
            Catch = hit; PullingBack = true; Speed = DragSpeed;
            return ContactResponse.Normal;
        }
        // A mesh with no owner counts as level geometry. Hitting it retracts the tongue and flags
        // the dust effect.
        if (contact.OtherMesh is { Owner: null })
        {
            PullingBack = true; Speed = ReturnSpeed;
            struckLevel = true;
            return ContactResponse.Normal;
        }
        // Boss props are passed through; other bodies collide normally.
        return contact.OtherBody?.Tag is PhysicsProp { IsBoss: true } ? ContactResponse.Ignore : ContactResponse.Normal;
    }
    /// <summary>
    /// letGo keeps the previous release when nothing is held.
    /// </summary>
    private void Drop() { letGo = Catch ?? letGo; Catch = null; }
    /// <inheritdoc />
    protected internal override void OnRemoved()
    {
        if (world.IsDisposed || Body.IsRemoved) return;
        // The last position is kept so Position stays meaningful after the body is gone.
        lastPosition = Body.Position;
        world.Remove(Body);
    }
    private sealed class Contacts(FrogTongue owner) : IContactListener
    {
        public ContactResponse OnContact(PhysicsBody body, in Contact contact) => owner.OnContact(in contact);
    }
}

/// <summary>
/// Physical debris from one body part or one prop mesh.
/// </summary>
public sealed class Gib : Entity
{
    /// <summary>
    /// Minimum lifetime of a piece, in seconds.
    /// </summary>
    public const float MinLife = 10f;
    private readonly PhysicsWorld world;
    private Vector3 lastPosition;

    /// <summary>
    /// Creates a gib: a small rigid box around the prop, with linear and spin momentum.
    /// </summary>
    public Gib(PhysicsWorld world, string model, float mass, float scale, Vector3 centre, float radius,
        Vector3 position, Vector3 velocity, Vector3 spin, float life, string? trail, bool frozen)
    {
        this.world = world ?? throw new ArgumentNullException(nameof(world));
        ArgumentException.ThrowIfNullOrEmpty(model);
        if (mass <= 0 || !float.IsFinite(mass) || scale <= 0 || !float.IsFinite(scale)
            || radius <= 0 || !float.IsFinite(radius) || !float.IsFinite(life))
            throw new ArgumentOutOfRangeException(nameof(mass), "the mass, scale, radius and life must be finite, the first three positive");

        Model = model;
        Scale = scale;
        Centre = centre * scale;
        Life = life;
        Trail = frozen ? null : trail;
        IsFrozen = frozen;
        lastPosition = position;
        // The box side is radius times scale. Radius reports half of it, for example radius 0.4 at
        // scale 2 gives a side of 0.8 and a Radius of 0.4.
        Body = world.AddBody(new BoxShape(new Vector3(radius * scale)), position, mass);
        Body.Tag = this;
        Body.Velocity = velocity;
        Body.AngularVelocity = spin;
        // Gibs collide with the world and props but never with each other or with characters.
        Body.Listener = new Contacts();
    }

    /// <summary>
    /// A random launch impulse biased upwards and scaled by the mass, with a matching tumble.
    /// </summary>
    public static Vector3 Launch(System.Random random, float radius, float mass, out Vector3 spin)
    {
        ArgumentNullException.ThrowIfNull(random);
        radius = MathF.Max(radius, 0.2f);
        var azimuth = MathF.Tau * random.NextSingle();
        // acos(2u - 1) spreads directions evenly over a sphere. The Y term is then tripled, which
        // biases pieces towards vertical; a raw (1, 1, 1) becomes (1, 3, 1) before normalizing.
        var inclination = MathF.Acos((2 * random.NextSingle()) - 1);
        var direction = new Vector3(
            radius * MathF.Cos(azimuth) * MathF.Sin(inclination),
            3 * radius * MathF.Sin(azimuth) * MathF.Sin(inclination),
            radius * MathF.Cos(inclination));
        direction = direction.LengthSquared() > 1e-12f ? Vector3.Normalize(direction) : Vector3.UnitY;
        // Spin is opposite to the launch direction at 5 rad/s.
        spin = -direction * 5f;
        // Impulse size is 1.25 times the mass, for example 2.5 for mass 2.
        var impulse = direction * mass * 1.25f;
        // Y is forced non-negative, so pieces never launch downward.
        var upward = impulse; upward.Y = MathF.Abs(impulse.Y);
        return upward;
    }

    /// <summary>Physics body actually simulated.</summary>
    public PhysicsBody Body { get; }
    /// <summary>Asset id of the mesh.</summary>
    public string Model { get; }
    /// <summary>Scale the mesh is drawn at.</summary>
    public float Scale { get; }
    /// <summary>Scaled mesh-local offset from the body centre to the mesh node.</summary>
    public Vector3 Centre { get; }
    /// <summary>Remaining lifetime ("persistency"), in seconds; may be negative once expired.</summary>
    public float Life { get; private set; }
    /// <summary>Trail effect, or null; always null for frozen pieces.</summary>
    public string? Trail { get; }
    /// <summary>Whether the piece comes from a frozen victim.</summary>
    public bool IsFrozen { get; }
    /// <inheritdoc />
    public override Vector3 Position => !Body.IsRemoved && !world.IsDisposed ? Body.Position : lastPosition;
    /// <inheritdoc />
    public override float Radius => Body.Shape is BoxShape { Size: var size } ? size.X / 2 : 0.1f;
    /// <inheritdoc />
    public override bool IsDead => Life <= 0;
    /// <inheritdoc />
    public override bool IsRemovable => Life <= 0;
    /// <inheritdoc />
    protected internal override IEnumerable<PhysicsBody> Bodies { get { yield return Body; } }

    /// <summary>World transform: the mesh scale and body orientation, around the body centre.</summary>
    public Matrix4x4 Transform
    {
        get
        {
            var orientation = Body.IsRemoved || world.IsDisposed ? Quaternion.Identity : Body.Orientation;
            var transform = Matrix4x4.CreateScale(Scale) * Matrix4x4.CreateFromQuaternion(orientation);
            // The mesh origin sits at the body centre minus Centre rotated by the body
            // orientation. The identity orientation is used once the body is gone.
            transform.Translation = Position - Vector3.Transform(Centre, orientation);
            return transform;
        }
    }
    /// <inheritdoc />
    public override void Update(float dt)
    {
        // Life keeps counting down even after the body is removed.
        Life -= dt;
        if (!Body.IsRemoved && !world.IsDisposed)
        {
            // The cached position keeps Position valid after removal.
            lastPosition = Body.Position;
            // A piece that has fallen below the world expires.
            Life = lastPosition.Y <= -50 ? 0 : Life;
        }
    }
    /// <inheritdoc />
    protected internal override void OnRemoved()
    {
        if (!Body.IsRemoved && !world.IsDisposed) world.Remove(Body);
    }
    private sealed class Contacts : IContactListener
    {
        public ContactResponse OnContact(PhysicsBody body, in Contact contact)
        {
            // Characters and other pieces are ignored; everything else collides normally.
            return contact.OtherBody?.Tag is Characters.Character or Gib
                ? ContactResponse.Ignore : ContactResponse.Normal;
        }
    }
}
