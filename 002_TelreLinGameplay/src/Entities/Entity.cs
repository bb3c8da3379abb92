using System.Numerics;
using TelreLin.Gameplay.Combat;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Entities;

/// <summary>
/// An identifier handed out by an <see cref="EntityManager"/>, unique among the entities in its care. <see cref="None"/> is the
/// identifier of an entity that has never been in one.
/// </summary>
public readonly record struct NetId(uint Value)
{
    /// <summary>The identifier of an entity that has never been registered with a manager.</summary>
    public static NetId None => default;

    /// <summary>
    /// Gets a value indicating whether this is <see cref="None"/> - the identifier of an entity that has never been registered
    /// with a manager.
    /// </summary>
    public bool IsNone => Value == 0;

    /// <inheritdoc />
    public override string ToString() => $"#{Value}";
}

/// <summary>
/// Anything alive, or worth colliding with, that can be held in an <see cref="EntityManager"/>.
/// </summary>
public abstract class Entity
{
    /// <summary>
    /// Gets this entity's identifier, unique among the entities in its manager's care. It may only be handed out once, by a manager.
    /// </summary>
    public NetId Id { get; internal set; }

    /// <summary>
    /// Gets the manager this entity is in, or <see langword="null"/> if it has been withdrawn.
    /// </summary>
    public EntityManager? Manager { get; internal set; }

    private int uniqueId;

    /// <summary>
    /// Gets or sets a second lookup identifier (0 for none); the manager is told of every change.
    /// </summary>
    public int UniqueId
    {
        get => uniqueId;
        set
        {
            // The old value goes to the manager so it can drop the entry kept under it; with no
            // manager the new value is only stored.
            int previous = uniqueId;

            uniqueId = value;
            Manager?.Rename(this, previous);
        }
    }

    /// <summary>
    /// Gets the entity's position.
    /// </summary>
    public abstract Vector3 Position { get; }

    /// <summary>
    /// Gets the radius, in units, used to test the entity against a shape.
    /// </summary>
    public abstract float Radius { get; }

    /// <summary>
    /// Gets the velocity the entity is moving at, in units per second; <see cref="Vector3.Zero"/> when it is standing still.
    /// </summary>
    public virtual Vector3 Velocity => Vector3.Zero;

    /// <summary>
    /// Gets a value indicating whether this entity can be hurt at all.
    /// </summary>
    public virtual bool IsDamageable => false;

    /// <summary>
    /// Gets a value indicating whether this entity is a prop - a box, a crate or a barrel whose body can be pushed.
    /// </summary>
    public virtual bool IsPhysicsObject => false;

    /// <summary>
    /// Gets how dangerous the entity is to a creature that has chosen it to fight. Zero by default.
    /// </summary>
    public virtual float Danger => 0;

    /// <summary>
    /// Gets a value indicating whether the entity is dead and can no longer take part.
    /// </summary>
    public abstract bool IsDead { get; }

    /// <summary>
    /// Gets a value indicating whether the entity has nothing left to do and can be taken out of its manager on its next update.
    /// </summary>
    public abstract bool IsRemovable { get; }

    /// <summary>
    /// Applies a packet of damage delivered by <paramref name="attacker" />.
    /// </summary>
    /// <param name="damage">The damage entry to apply.</param>
    /// <param name="attacker">The entity that delivered the attack, or <see langword="null" />.</param>
    /// <param name="attackPosition">The point of impact, used to work out the direction the damage came from.</param>
    /// <returns>What the attack did.</returns>
    /// <remarks>The base implementation does nothing and returns <see cref="DamageResult.None" />.</remarks>
    public virtual DamageResult Damage(DamageEntry damage, Entity? attacker, Vector3 attackPosition) =>
        DamageResult.None;

    /// <summary>
    /// Applies every packet of damage of a combination and combines the results
    /// (<see cref="DamageRules.Combine(IReadOnlyList{DamageResult})" />).
    /// </summary>
    /// <param name="entries">The damage entries to apply, in order.</param>
    /// <param name="attacker">The entity that delivered the attack, or <see langword="null" />.</param>
    /// <param name="attackPosition">The point of impact.</param>
    public virtual DamageResult Damage(IReadOnlyList<DamageEntry> entries, Entity? attacker, Vector3 attackPosition)
    {
        // Entries are applied one after another in list order, so a later entry meets whatever
        // state the earlier ones left.
        ArgumentNullException.ThrowIfNull(entries);

        List<DamageResult> results = [];

        results.AddRange(entries.Select(entry => Damage(entry, attacker, attackPosition)));

        return DamageRules.Combine(results);
    }

    /// <summary>
    /// Gets a value indicating whether a fat segment - a bolt - passes through the entity.
    /// </summary>
    public bool SegmentIntersect(Segment segment, float radius) => SegmentIntersect(segment, radius, out _);

    /// <summary>
    /// Gets a value indicating whether a fat segment - a bolt - passes through the entity, and the point on its surface
    /// facing the segment.
    /// </summary>
    /// <param name="segment">The segment being tested.</param>
    /// <param name="radius">How fat the segment is, in units.</param>
    /// <param name="hit">The point on the entity's surface nearest the segment.</param>
    public virtual bool SegmentIntersect(Segment segment, float radius, out Vector3 hit)
    {
        // Written as !(radius >= 0) so that NaN is refused along with negatives; IsFinite refuses
        // infinity.
        if (!(radius >= 0) || !float.IsFinite(radius))
            throw new ArgumentOutOfRangeException(nameof(radius), radius, "must not be negative");

        // A segment of no length at the entity's position stands for its centre, so the
        // segment-to-segment distance is the bolt's distance from that centre.
        Segment point = new Segment(Position, Vector3.Zero);
        // Squared distances are compared against the summed radii squared: a bolt 0.5 fat against
        // an entity of radius 1 enters within 1.5, which is 2.25 squared.
        bool entered = Segment.DistanceSquared(segment, point, out float along, out _) <= (radius + Radius) * (radius + Radius);

        // along is the position on the bolt nearest the centre; hit is worked out from it even
        // when the bolt misses.
        Vector3 toward = segment.At(along) - Position;

        // When the nearest point lies on the centre there is no direction to go, so hit falls back
        // to the centre itself.
        hit = Position + (toward.LengthSquared() > 1e-12f ? Vector3.Normalize(toward) * Radius : Vector3.Zero);

        return entered;
    }

    /// <summary>
    /// Gets where a line enters the entity, as a position along the segment: zero when it starts inside the entity, and
    /// <see langword="null" /> when it misses or stops short of reaching it.
    /// </summary>
    public virtual float? Entry(Segment segment)
    {
        // Solves |Origin + t*Delta - Position|^2 = Radius^2 with b halved: a*t^2 + 2*b*t + c = 0,
        // so t = (-b - sqrt(b*b - a*c)) / a.
        Vector3 across = segment.Origin - Position;

        float a = segment.Delta.LengthSquared();
        float c = across.LengthSquared() - Radius * Radius;
        float b = Vector3.Dot(across, segment.Delta);

        // c <= 0 means the origin is on or inside the surface; this comes before the length check,
        // so a segment of no length that starts inside still gets 0.
        if (c <= 0)
            return 0;

        // The quadratic in the position along the segment: where the line meets the surface of the entity.
        float discriminant = b * b - a * c;

        // A segment of almost no length that starts outside cannot reach the surface.
        if (a <= 1e-12f || discriminant < 0)
            return null;

        // Only the nearer root is taken. Example: origin at 0, centre at (5,0,0), Delta (10,0,0),
        // Radius 1: a=100, b=-50, c=24, root (50-10)/100 = 0.4, the point at x=4.
        float entry = (-b - MathF.Sqrt(discriminant)) / a;

        // A surface behind the origin (below 0) or past the segment's end (above 1) counts as a
        // miss.
        return entry is >= 0 and <= 1 ? entry : null;
    }

    /// <summary>
    /// Called when the entity is withdrawn from its manager.
    /// </summary>
    protected internal virtual void OnWithdrawn()
    {
    }

    /// <summary>
    /// Gets the bodies this entity keeps inside the physics world.
    /// </summary>
    protected internal virtual IEnumerable<PhysicsBody> Bodies => [];

    /// <summary>
    /// Advances the entity by <paramref name="dt"/> seconds.
    /// </summary>
    public virtual void Update(float dt)
    {
    }

    /// <summary>
    /// Called when the entity has been registered with a manager.
    /// </summary>
    protected internal virtual void OnAdded()
    {
    }

    /// <summary>
    /// Called when the entity has been taken out of its manager, for whatever reason.
    /// </summary>
    protected internal virtual void OnRemoved()
    {
    }

    /// <summary>
    /// Applies the impulse an explosion gives an entity. The base implementation ignores it and returns <see langword="false"/>.
    /// </summary>
    public virtual bool Impulse(Vector3 from, float elevation, float power, float distance) => false;

    /// <summary>
    /// Gets a value indicating whether the entity is standing in a coned arc - a fan of thrown fire.
    /// </summary>
    public virtual bool ArcIntersect(Vector3 origin, Vector3 direction, float range, float angle, float heightTolerance, out Vector3 hit)
    {
        // hit stays default on every path that returns false.
        hit = default;

        // A cone: its apex on the caster, facing where the fire flies.

        Vector3 position = Position;

        // Only the centre's height is tested; the entity's radius does not widen the tolerance.
        if (MathF.Abs(position.Y - origin.Y) > heightTolerance)
            return false;   // too far above or below the caster

        Vector3 toward = new Vector3(origin.X - position.X, 0, origin.Z - position.Z);    // from the entity back to the caster
        float reach = toward.Length();

        // Subtracting Radius lets an entity count once its edge is in range; reach <= 0 puts it on
        // the apex, where there is no direction and the division below would fail.
        if (reach - Radius > range || reach <= 0)
            return false;

        Vector3 away = toward / reach;                      // from the entity toward the caster, of unit length
        // direction's X and Z are taken as a vector of unit length; a dot outside [-1, 1] makes
        // Acos give NaN.
        float aim = MathF.Acos(-Vector3.Dot(away, new Vector3(direction.X, 0, direction.Z)));   // the entity's angle off the cast line
        // From the law of cosines for a chord of length Radius at distance reach: Radius 1 at
        // reach 10 gives acos(0.995), about 0.1 radians.
        float half = MathF.Acos(1 - Radius * Radius / (2 * reach * reach));                     // half the angle the entity fills seen from the caster

        // Written as !(x < angle) so a NaN from either Acos counts as a miss; angle is measured
        // from the cast line to the cone's edge, in radians.
        if (!(aim - half < angle))
            return false;

        // The point on the entity's surface that faces the caster.
        hit = position + away * Radius;                     // the face of it the fire meets first
        return true;
    }
}
