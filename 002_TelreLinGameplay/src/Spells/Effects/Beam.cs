using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
/// A beam spell. It grows at 90 m/s up to 75 m, damages whatever it rests on, is
/// reflected by shields and reflective surfaces, and spawns children where it is
/// reflected or crosses another beam.
/// </summary>
public sealed class Beam : Entity
{
    /// <summary>The thickness of the beam, in metres.</summary>
    public const float Thickness = 0.25f;

    /// <summary>The physics material index that reflects a beam.</summary>
    public const int ReflectMaterial = 7;

    private readonly PhysicsWorld world;
    private Vector3 position;
    private Vector3 direction;
    private bool dead;
    private bool locked;
    private bool exploding;
    private float countdown;
    private Vector3 explosionAt;
    private Beam? companion;

    private readonly List<(Entity Owner, IReadOnlyList<DamageEntry> Damage)> owners = [];
    private readonly List<Beam> parents = [];
    /// <summary>
    /// Starting at one interval delays the first damage by 0.25 s after contact.
    /// </summary>
    private float damageTimer = Thickness;

    private Beam(
        PhysicsWorld world,
        Vector3 position,
        Vector3 direction,
        bool arcane,
        Elements extra,
        int depth)
    {
        this.world = world;
        this.position = position;
        this.direction = Normalized(direction);
        IsArcane = arcane;
        ExtraElements = extra;
        Depth = depth;
    }

    /// <inheritdoc />
    public override Vector3 Position => this.position;

    /// <summary>The unit vector the beam is heading along.</summary>
    public Vector3 Direction => this.direction;

    /// <summary>The beam's length, in metres.</summary>
    public float Length { get; private set; }

    /// <summary>Whether the tip currently meets something.</summary>
    public bool IsHitting { get; private set; }

    /// <inheritdoc />
    public bool IsArcane { get; }

    /// <inheritdoc />
    public Elements ExtraElements { get; private set; }

    /// <inheritdoc />
    public int Depth { get; }

    /// <summary>The beam this one has grown into past its end, if any.</summary>
    public Beam? Child { get; private set; }

    /// <summary>The beams this one grew out of.</summary>
    public IReadOnlyList<Beam> Parents => this.parents;

    /// <inheritdoc />
    public IEnumerable<Entity> Owners => this.owners.Select(static o => o.Owner);

    /// <inheritdoc />
    public Vector3 Colour { get; private set; }

    /// <inheritdoc />
    public float Age { get; private set; }

    /// <inheritdoc />
    public int Rings
    {
        get
        {
            // A root beam always has 4 rings. A child has 2 plus 2 per distinct owner, so two
            // owners give 6.
            return this.parents.Count == 0
                ? 4
                : 2 + (2 * this.owners.Select(static o => o.Owner).Distinct(
                    ReferenceEqualityComparer.Instance).Count());
        }
    }

    /// <inheritdoc />
    public override float Radius => 0;

    /// <inheritdoc />
    public override bool IsDead => this.dead;

    /// <inheritdoc />
    public override bool IsRemovable => this.dead;

    /// <inheritdoc />
    public bool IsExploding => this.exploding;

    /// <summary>
    /// Fires a beam from <paramref name="caster"/>, or returns null when the caster is not
    /// in a live world or too many entities already exist.
    /// </summary>
    public static Beam? Fire(Character caster, Spell spell, IReadOnlyList<DamageEntry> damage)
    {
        EntityManager? manager = caster.Manager;
        // No beam is fired once 512 entities exist.
        if (manager is null || caster.World.IsDisposed || manager.Entities.Count >= EntityManager.Capacity)
        {
            return null;
        }

        // Arcane is carried by IsArcane, so it is excluded from the extra elements.
        var extras = spell.Element & (Elements.Water | Elements.Cold | Elements.Fire | Elements.Lightning | Elements.Steam | Elements.Poison);
        var beam = new Beam(
            caster.World,
            caster.CastSource,
            caster.Body!.Facing,
            (spell.Element & Elements.Arcane) != 0,
            extras,
            0);
        beam.owners.Add((caster, damage));
        beam.Colour = SpellColours.Of(spell);
        manager.Add(beam);
        return beam;
    }

    /// <summary>Moves the beam's origin and heading, unless it is locked.</summary>
    internal void Aim(Vector3 from, Vector3 along)
    {
        // Locking is never undone in this class, so a locked beam keeps its aim for good.
        if (this.locked)
        {
            return;
        }

        this.position = from;
        this.direction = Normalized(along);
    }

    /// <summary>Ends the beam immediately.</summary>
    public void Kill() => this.dead = true;

    /// <inheritdoc />
    public override void Update(float dt)
    {
        if (this.dead || this.world.IsDisposed || Manager is not { } manager)
        {
            return;
        }

        this.Age += dt;

        // A beam whose parents are all dead, or whose owner has left, ends.
        bool parentGone = this.parents.Count > 0 && this.parents.All(static p => p.dead);
        // Only a root beam checks its owner. It ends once owners[0] is no longer in this manager.
        bool ownerGone = this.parents.Count == 0
            && this.owners.Count > 0
            && this.owners[0].Owner.Manager != manager;
        if (parentGone || ownerGone)
        {
            this.Kill();
            return;
        }

        // A beam joined from several parents starts at the mean of their tips and heads
        // along their mean direction.
        if (this.parents.Count > 1)
        {
            // For example, parent tips at (0,0,0) and (2,0,0) give a start of (1,0,0). Opposite
            // parent directions sum to zero, so the result falls back to -Z.
            this.position = this.parents.Aggregate(Vector3.Zero, static (sum, p) => sum + p.position + p.direction * p.Length)
                / this.parents.Count;
            this.direction = Normalized(this.parents.Aggregate(Vector3.Zero, static (sum, p) => sum + p.direction));
        }

        if (this.exploding)
        {
            // An exploding beam is still drawn during its countdown.
            manager.RaiseCue(this, new BeamCue(this, this.position, this.position + (this.direction * this.Length)));
            this.countdown -= dt;
            if (this.countdown <= 0)
            {
                this.Explode(manager);
            }

            return;
        }

        if (this.locked)
        {
            // A locked beam is only drawn.
            manager.RaiseCue(this, new BeamCue(this, this.position, this.position + (this.direction * this.Length)));
            return;
        }

        // Growth is 90 m/s, capped at 75 m. For example, at dt = 1/60 the beam grows 1.5 m per
        // frame and reaches full length in about 0.83 s.
        this.Length = MathF.Min(this.Length + (dt * 90f), 75f);
        (Entity? hit, Vector3 at) = this.Nearest(manager);
        if (hit is not null)
        {
            // The beam stops at the entity it hits.
            this.Length = Vector3.Distance(this.position, at);
        }
        else
        {
            // Nothing is hit, so the damage timer starts over.
            this.damageTimer = Thickness;
        }

        bool met = hit is not null;
        (bool walled, Vector3 normal, Vector3 walledAt) = this.Wall(ref met, ref hit);
        // This reflects only entities and walls, because it is set before crossings are resolved.
        this.IsHitting = met;

        bool crossed = this.Cross(manager, ref met, ref hit);

        // A child that no crossing, shield or reflective wall keeps alive is dropped.
        if (!crossed && this.Child is { } owned
            && hit is not IShield && !Bubbled(hit) && !walled)
        {
            owned.Kill();
            this.Child = null;
        }

        if (hit is not null && !hit.IsDead)
        {
            this.Rest(manager, hit, at, dt);
        }
        else if (walled && !crossed)
        {
            this.damageTimer = Thickness;
            this.Reflect(manager, walledAt, normal);
        }

        manager.RaiseCue(this, new BeamCue(this, this.position, this.position + (this.direction * this.Length)));
    }

    /// <summary>Finds the nearest damageable entity beneath the beam's tip.</summary>
    private (Entity? Entity, Vector3 At) Nearest(EntityManager manager)
    {
        var segment = new Segment(this.position, this.direction * this.Length);
        Entity? best = null;
        Vector3 at = this.position;
        float bestSquared = float.MaxValue;

        // The query radius reaches a quarter beyond the tip.
        foreach (Entity candidate in manager.Query(this.position, this.Length * 1.25f, false, false))
        {
            // A root beam cannot stop on its own owner, who is the very entity aiming it.
            if (!candidate.IsDamageable || (this.parents.Count == 0 && this.owners.Count == 1 && ReferenceEquals(this.owners[0].Owner, candidate)))
            {
                continue;
            }

            if (!candidate.SegmentIntersect(segment, Thickness, out Vector3 hit))
            {
                continue;
            }

            float dist = Vector3.DistanceSquared(hit, this.position);

            // A hit at the beam's own origin does not count.
            if (dist <= 1e-6f)
            {
                continue;
            }

            if (dist < bestSquared)
            {
                bestSquared = dist;
                best = candidate;
                at = hit;
            }
        }

        return (best, at);
    }

    /// <summary>
    /// Casts the beam against the physics world. A first hit facing away from the beam, as
    /// from a start point inside a body, is cast again from a little way along the beam.
    /// </summary>
    /// <returns>Whether to reflect this frame, the surface normal, and the point hit.</returns>
    private (bool Reflect, Vector3 Normal, Vector3 At) Wall(ref bool met, ref Entity? entity)
    {
        Vector3 end = this.position + (this.direction * this.Length);
        if (this.world.CastSegment(this.position, end, null, true) is not { } surface)
        {
            return (false, Vector3.Zero, end);
        }

        if (Vector3.Dot(surface.Normal, this.direction) > 0)
        {
            // The second cast starts 0.1 m along the beam to get past the surface the start point
            // lies in.
            if (this.world.CastSegment(this.position + (this.direction * 0.1f), end, null, true) is not { } further)
            {
                return (false, Vector3.Zero, end);
            }

            surface = further;
        }

        float length = Vector3.Distance(this.position, surface.Position);
        met = true;
        entity = null;
        // The beam stops at the wall.
        this.Length = length;

        // Only a surface of the reflective material, facing the beam, bends it.
        bool reflect = Vector3.Dot(surface.Normal, this.direction) < 0
            && surface.Material == ReflectMaterial
            && surface.Normal.LengthSquared() > 1e-6f;

        return (reflect, surface.Normal, surface.Position);
    }

    /// <summary>
    /// Tests the beam against every other beam that is not this one, not this one's child
    /// or one of its parents or children, not dead, not exploding and not locked, stops it
    /// at the nearest meeting, and resolves that meeting.
    /// </summary>
    /// <returns>Whether another beam was met.</returns>
    private bool Cross(EntityManager manager, ref bool met, ref Entity? entity)
    {
        // The nearest beam met along this one.
        Beam? other = null;
        var cross = false;

        foreach (Beam candidate in manager.Entities.OfType<Beam>().ToList()) // copied, since meetings add beams
        {
            if (ReferenceEquals(candidate, this) || this.parents.Contains(candidate)
                || ReferenceEquals(candidate, this.Child) || candidate.parents.Contains(this)
                || candidate.dead || candidate.exploding || candidate.locked)
            {
                continue;
            }

            var segment = new Segment(this.position, this.direction * this.Length);
            var otherSegment = new Segment(candidate.position, candidate.direction * candidate.Length);
            // Candidates more than 1 m from this beam are skipped, as are meetings at this beam's
            // own origin.
            if (Segment.DistanceSquared(segment, otherSegment, out float fraction, out float otherFraction) > 1f
                || fraction <= 1e-6f)
            {
                continue;
            }

            // Once a meeting near the other beam's origin is chosen, a later candidate must lie at
            // least 1 m short of the current end to replace it. For example, with Length 10 the
            // bound is 0.9.
            float bound = cross ? (this.Length - 1f) / this.Length : 1f;
            if (fraction > bound || otherFraction < 1f / this.Length)
            {
                continue;
            }

            // Whether the meeting lies within a metre of the other beam's origin.
            cross = otherFraction * candidate.Length < 1f;

            entity = null;
            met = false;
            other = candidate;
            // The segment is rebuilt from the shortened length on the next pass, so later
            // fractions are relative to the new length, and a bound of 1 admits only nearer
            // meetings.
            this.Length *= fraction;
        }

        if (other is null)
        {
            return false;
        }

        var meeting = this.position + (this.direction * this.Length);

        // A meeting near the other beam's origin is handled by the join below, not here.
        bool meetingSelf = !cross && this.owners.Any(o => other.owners.Any(p => ReferenceEquals(p.Owner, o.Owner)));
        if (BeamRules.Explode(
            meetingSelf,
            this.ExtraElements | (this.IsArcane ? Elements.Arcane : Elements.None),
            other.ExtraElements | (other.IsArcane ? Elements.Arcane : Elements.None),
            1f))
        {
            this.Prime(other, meeting, this);
            return true;
        }

        // Children that the two beams do not share are dropped.
        if (!ReferenceEquals(other.Child, this.Child) && !ReferenceEquals(other, this.Child))
        {
            this.Child?.Kill();
            this.Child = null;
            // Here the other beam's child is killed only if it was joined from at most two beams.
            if (other.Child is { } otherChild && otherChild.parents.Count <= 2)
            {
                otherChild.Kill();
            }
        }

        // Meeting the other beam near its origin joins this one onto it, unless the two
        // share an owner, in which case the meeting detonates.
        if (cross && this.Child is null && !other.parents.Contains(this))
        {
            // Owners are merged onto the other beam one at a time. The first owner the two share
            // stops the join and detonates.
            foreach ((Entity Owner, IReadOnlyList<DamageEntry> Damage) owner in this.owners)
            {
                if (other.owners.Any(o => ReferenceEquals(o.Owner, owner.Owner)))
                {
                    this.Prime(other, meeting, other);
                    return true;
                }

                other.owners.Add(owner);
            }

            this.Child = other;
            other.parents.Add(this);
        }

        Vector3 mid = Vector3.Lerp(this.direction, other.direction, 0.5f);
        // Both directions are unit length, so |mid| is cos(θ/2). Below 0.2, the beams meet head-on
        // at more than about 157° apart, and they detonate instead of spawning a child.
        if (mid.Length() < 0.2f)
        {
            this.Prime(other, meeting, this);
        }
        else if (this.Child is null)
        {
            int depth = Math.Max(this.Depth, other.Depth);
            // Depth never exceeds 6, which caps the spawning chain.
            if (depth < 6)
            {
                this.Spawn(manager, meeting, mid, depth + 1, other);
            }
        }

        return true;
    }

    /// <summary>What a beam does with something it has hit, once it has stopped on it.</summary>
    private void Rest(EntityManager manager, Entity entity, Vector3 at, float dt)
    {
        // A shield reflects the beam away from its centre and takes no damage.
        if (entity is IShield shield)
        {
            this.damageTimer = Thickness;
            // Zeroing Y keeps the normal horizontal. If the tip lies directly above or below the
            // centre, the normal is zero and Reflect only drops the child.
            this.Reflect(manager, at, (at - shield.Position) with { Y = 0 });
        }
        // A character inside an active bubble reflects it the same way.
        else if (Bubbled(entity) && entity is Character)
        {
            this.damageTimer = Thickness;
            this.Reflect(manager, at, (at - entity.Position) with { Y = 0 });
        }
        // Anything else takes a quarter of each owner's damage every quarter second.
        else if (this.damageTimer <= 0)
        {
            // Adding rather than resetting carries any overshoot into the next tick. Thickness
            // doubles as the 0.25 s interval and the damage fraction. For example, a magnitude of
            // 100 deals 25 per tick, or 100 per second.
            this.damageTimer += Thickness;
            foreach ((Entity owner, IReadOnlyList<DamageEntry> damage) in this.owners.ToList())
            {
                List<DamageEntry> dealt = damage.Select(static d => d with { Magnitude = d.Magnitude * Thickness }).ToList();
                entity.Damage(dealt, owner, at);
                if (entity is Character character)
                {
                    foreach (DamageEntry entry in dealt.Where(static d => (d.Element & (Elements.Arcane | Elements.Life)) != 0))
                    {
                        if (character.HitPoints <= 0 && !character.IsBloating)
                        {
                            character.BloatKill(entry.Element, owner);
                        }
                    }
                }
            }
        }

        // The timer runs down on every frame the beam rests, including after a reset above.
        this.damageTimer -= dt;
    }

    /// <summary>Reflects the beam in a surface, spawning the child the reflection makes.</summary>
    private void Reflect(EntityManager manager, Vector3 at, Vector3 normal)
    {
        if (normal.LengthSquared() <= 1e-12f)
        {
            this.Child?.Kill();
            this.Child = null;
            return;
        }

        Vector3 incoming = Vector3.Normalize(normal);
        Vector3 reflected = Normalized(Vector3.Reflect(this.direction, incoming));
        // For a reflection, the dot product is 1 - 2(d·n)². Below -0.99, the beam struck within
        // about 4° of the surface normal.
        if (Vector3.Dot(reflected, this.direction) < -0.99f)
        {
            // A reflection straight back along the beam detonates it at the start of its chain.
            this.Prime(null, this.FirstJunction(), this);
            return;
        }

        // A child joined from several beams is not kept as a reflection.
        if (this.Child is { parents.Count: > 1 })
        {
            this.Child.Kill();
            this.Child = null;
        }

        if (this.Child is null && this.Depth < 6)
        {
            Spawn(manager, at, reflected, this.Depth + 1, null);
        }

        // Aim has no effect on a locked child.
        this.Child?.Aim(at, reflected);
    }

    /// <summary>Creates a child beam heading off from <paramref name="from"/>.</summary>
    private void Spawn(EntityManager manager, Vector3 from, Vector3 along, int depth, Beam? second)
    {
        // Uses the same 512-entity cap as Fire.
        if (manager.Entities.Count >= EntityManager.Capacity)
        {
            return;
        }

        // A child joined from two beams carries both beams' elements.
        Elements extras = this.ExtraElements | (second?.ExtraElements ?? Elements.None);
        // Arcane is taken from this beam only. Extra elements come from both beams.
        var child = new Beam(this.world, from, along, this.IsArcane, extras, depth)
        {
            Colour = second is null
                ? this.Colour
                : Vector3.Lerp(this.Colour, second.Colour, 0.5f),
        };

        child.parents.Add(this);
        child.owners.AddRange(this.owners);
        if (second is not null)
        {
            child.parents.Add(second);
            second.Child = child;
            // Owners already present are matched by reference and not added twice.
            child.owners.AddRange(second.owners.Where(o => !child.owners.Any(c => ReferenceEquals(c.Owner, o.Owner))));
        }

        this.Child = child;
        manager.Add(child);
    }

    /// <summary>
    /// Flags this beam to detonate at <paramref name="at"/> and locks the chain of
    /// <paramref name="lockChainOf"/>.
    /// </summary>
    /// <param name="with">The beam met, if any; its owners share the blast.</param>
    /// <param name="at">The point the two met at.</param>
    /// <param name="lockChainOf">The beam whose chain is locked from its end up.</param>
    private void Prime(Beam? with, Vector3 at, Beam lockChainOf)
    {
        this.exploding = true;
        this.companion = with;
        // The detonation follows after 0.25 s, while the beam is still drawn.
        this.countdown = Thickness;
        this.explosionAt = at;
        // The beam is clipped to the meeting point.
        this.Length = Vector3.Distance(this.position, at);

        // The end of the chain is locked, together with every beam it grew from.
        Beam point = lockChainOf;
        // Locking walks down to the end of the chain, then up through every ancestor.
        while (point.Child is { } down)
        {
            point = down;
        }

        point.LockAll();
    }

    /// <summary>Detonates the beam, removing it and everything joined on to it.</summary>
    private void Explode(EntityManager manager)
    {
        // The end of the chain this beam belongs to; killing it takes its ancestors too.
        Beam chainEnd = this;
        while (chainEnd.Child is { } next)
        {
            chainEnd = next;
        }

        // The radius grows with the combined owner count of both beams.
        float radius = BeamRules.ExplosionRadius(this.owners.Count + (this.companion?.owners.Count ?? 0));

        // The owner list is captured before the chains are killed.
        var hit = this.owners.Concat(this.companion?.owners ?? []).ToList();
        // Every Child link set in this class is paired with an entry in that child's parents, so
        // killing from the end of the chain also reaches this beam.
        chainEnd.KillAll();

        if (this.companion is not null)
        {
            // The companion's chain goes with it.
            Beam companionEnd = this.companion;
            while (companionEnd.Child is { } down)
            {
                companionEnd = down;
            }

            companionEnd.KillAll();
        }

        // One blast per owner, with that owner's damage.
        foreach ((Entity? owner, IReadOnlyList<DamageEntry> damage) in hit)
        {
            Blasts.Full(manager, this.world, owner, null, radius, this.explosionAt, damage, this);
        }

        // A final knockback blast.
        Blasts.Full(
                manager,
                this.world,
                null,
                null,
                5f,
                this.explosionAt,
                [new DamageEntry(AttackProperties.Knockback, Elements.None, 500f, 2f)],
                this);
    }

    /// <summary>Walks back up a single-parent chain to its root, which is where a beam began.</summary>
    private Vector3 FirstJunction()
    {
        // Recursion stops at a root or at a beam joined from several parents.
        return this.parents.Count == 1 ? this.parents[0].FirstJunction() : this.position;
    }

    /// <summary>Flags this beam and every beam it grew from as locked.</summary>
    private void LockAll()
    {
        this.locked = true;
        foreach (Beam parent in this.parents)
        {
            parent.LockAll();
        }
    }

    /// <summary>Ends this beam and every ancestor of it, for a blast that takes them all.</summary>
    private void KillAll()
    {
        this.dead = true;
        foreach (Beam parent in this.parents)
        {
            // The parent's link to the dying beam is cleared before the parent's own ancestors are
            // killed.
            parent.Child = null;
            parent.KillAll();
        }

        this.parents.Clear();
    }

    protected internal override void OnRemoved()
    {
        this.Child?.Kill();
        this.Child = null;
        // Any parent still pointing here loses its Child link, so it can spawn again.
        foreach (Beam child in this.parents.Where(p => p.Child == this))
        {
            child.Child = null;
        }

        this.parents.Clear();
    }

    /// <summary>Whether <paramref name="entity"/> is a character with an active shield bubble around it.</summary>
    private static bool Bubbled(Entity entity)
    {
        return entity is Character { SelfShield: { IsActive: true, IsBubble: true } };
    }

    private static Vector3 Normalized(Vector3 v)
    {
        // Vectors shorter than 1e-6 fall back to -Z.
        return v.LengthSquared() > 1e-12f
            ? Vector3.Normalize(v)
            : -Vector3.UnitZ;
    }
}
