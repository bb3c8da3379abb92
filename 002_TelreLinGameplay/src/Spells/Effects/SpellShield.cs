using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
/// The shell of a shield spell: a drawn shell and a physical blocker. A sphere or a disc
/// is a meshed spherical cap (8 rings of 16 strips and a pole, 129 vertices); the wall is
/// a box.
/// </summary>
public sealed partial class SpellShield : Entity, IShield
{
    /// <summary>
    /// The strongest shield any of them starts with.
    /// </summary>
    public const float MaxHitPoints = 5000f;

    /// <summary>
    /// 45°: the half-angle of a disc's cap.
    /// </summary>
    public const float DiscAngle = MathF.PI * 0.25f;

    /// <summary>
    /// How long a shield that found others overlapping it lives on before its own life
    /// is spent too.
    /// </summary>
    public const float OverlapKillDelay = 0.25f;

    private const int Slices = 16;
    private const int Stacks = 8;

    private readonly PhysicsWorld world;
    private StaticMesh? mesh;
    private float decayTimer; // 0.1 s period
    private float killTimer;

    /// <summary>
    /// The colour the shield is drawn in.
    /// </summary>
    public Vector3 Colour { get; init; } = SpellColours.Shield;

    /// <param name="world">The world's physics, which carries its blocker.</param>
    /// <param name="owner">The character that raised it.</param>
    /// <param name="shape">The shield's shape.</param>
    /// <param name="position">The world point the shield is centred on.</param>
    /// <param name="facing">The direction it faces; only its horizontal part is kept.</param>
    /// <param name="radius">The shell's radius.</param>
    /// <param name="hitPoints">Its life, capped at <see cref="MaxHitPoints"/>.</param>
    public SpellShield(
        PhysicsWorld world, Character owner, ShieldShape shape, Vector3 position, Vector3 facing,
        float radius, float hitPoints)
    {
        this.world = world ?? throw new ArgumentNullException(nameof(world));

        // `!(radius > 0f)` also rejects NaN. A NaN or infinite coordinate makes the sum
        // non-finite, so one test covers all three coordinates.
        if (!float.IsFinite(hitPoints) || !(radius > 0f) || !float.IsFinite(radius) ||
            !float.IsFinite(position.X + position.Y + position.Z))
        {
            throw new ArgumentOutOfRangeException(nameof(hitPoints), "a shield needs finite hit points, position and a positive radius");
        }

        Owner = owner;
        Shape = shape;
        Centre = position;

        // Only the horizontal part of the aim counts.
        var horizontal = facing with { Y = 0f };
        // A facing aimed straight up or down has no horizontal part to normalise, so it falls back
        // to -Z.
        Facing = horizontal.LengthSquared() > 1e-12f
            ? Vector3.Normalize(horizontal)
            : -Vector3.UnitZ;

        ShellRadius = radius;
        // Zero or negative hit points are accepted. Such a shield is passable at once and is dead
        // after its first Update.
        HitPoints = MathF.Min(hitPoints, MaxHitPoints);
    }

    public Character Owner { get; }

    public ShieldShape Shape { get; }

    /// <summary>
    /// The horizontal direction the shield faces; -Z when it was aimed straight up or
    /// down.
    /// </summary>
    public Vector3 Facing { get; }

    /// <summary>
    /// The radius of the sphere's or the disc's shell.
    /// </summary>
    public float ShellRadius { get; }

    public float HitPoints { get; private set; }

    /// <summary>
    /// The world point the shell is centred on.
    /// </summary>
    private Vector3 Centre { get; }

    public override Vector3 Position => Centre;

    /// <summary>
    /// The shell's radius, or half the wall's length.
    /// </summary>
    public override float Radius => Shape == ShieldShape.Wall ? WallHalfSize.Z : ShellRadius;

    /// <summary>
    /// Whether the shield is a full sphere.
    /// </summary>
    public bool IsSphere => Shape == ShieldShape.Sphere;

    public override bool IsDamageable => true;

    public override bool IsDead => dead;

    public override bool IsRemovable => dead;

    private bool dead;

    /// <summary>
    /// Whether things pass through it: once its life is spent, and for the time after it
    /// found itself overlapping another shield.
    /// </summary>
    public bool IsPassable => killTimer > 0f || HitPoints <= 0f;

    /// <summary>
    /// The half-angle of the shell's cap: a disc's, or all the way round.
    /// </summary>
    private float CapAngle => Shape == ShieldShape.Disc ? DiscAngle : MathF.PI;

    public override DamageResult Damage(DamageEntry damage, Entity? attacker, Vector3 attackPosition)
    {
        // The cue is raised for every hit: before the deflect test, and even on a spent shield.
        Manager?.RaiseCue(this, new ShieldHitCue(this, attackPosition, damage.Amount));

        // An attack with neither the Damage nor the Status bit costs no hit points.
        if ((damage.Attack & (AttackProperties.Damage | AttackProperties.Status)) == 0)
        {
            return DamageResult.Deflected;
        }

        // A negative product never adds hit points; here only Repair raises them.
        if (damage.Amount * damage.Magnitude >= 0f)
        {
            HitPoints -= damage.Amount * damage.Magnitude;
        }

        return DamageResult.Hit;
    }

    public void Repair(float amount)
    {
        // There is no cap here; Update clamps to MaxHitPoints on its next run.
        if (!dead && HitPoints > 0f && float.IsFinite(amount) && amount > 0f)
        {
            HitPoints += amount;
        }
    }

    /// <summary>
    /// Spends the shield's life at once.
    /// </summary>
    public void Kill()
    {
        HitPoints = 0f;
        if (mesh is not null)
        {
            // The mesh turns passable at once, so it stops blocking before the next Update marks
            // the shield dead.
            mesh.Passable = true;
        }
    }

    public override void Update(float dt)
    {
        if (dead)
        {
            return;
        }

        // OnAdded sets this after an overlap. The shield is passable while it runs, and its life
        // is spent when it runs out.
        if (killTimer > 0f)
        {
            killTimer -= dt;
            if (killTimer <= 0f)
            {
                HitPoints = 0f;
            }
        }

        // The timer starts at zero, so the first Update already takes 10 HP. E.g. dt = 0.25 from
        // zero: the timer goes to -0.25, then three passes take 30 HP and leave it at 0.05.
        decayTimer -= dt;
        while (decayTimer < 0f)
        {
            decayTimer += 0.1f;
            HitPoints -= 10f; // 100 HP/s: a 5000 HP shield lasts 50 s.
        }
        HitPoints = MathF.Min(HitPoints, MaxHitPoints);

        if (mesh is not null)
        {
            // This is copied before dead is set, so a shield whose life is spent this frame is
            // already passable.
            mesh.Passable = IsPassable;
        }

        dead = HitPoints <= 0f;
    }

    public override float? Entry(Segment segment) => Crossing(segment, 0f, out _);

    /// <summary>
    /// Whether the segment crosses the shell, and where first. The
    /// <paramref name="tolerance"/> grows the wall's box.
    /// </summary>
    private float? Crossing(Segment segment, float tolerance, out Vector3 hit)
    {
        hit = default;
        if (Shape == ShieldShape.Wall)
        {
            return BoxEntry(segment, tolerance, out hit);
        }

        var offset = Centre - segment.Origin;
        var squared = segment.Delta.LengthSquared();

        // |o + t·d − c| = r over t ∈ (0, 1), within the cap.
        var half = Vector3.Dot(segment.Delta, offset);
        var c = offset.LengthSquared() - ShellRadius * ShellRadius;
        // With half the linear term, the roots are (half ± √disc) / squared, with no factors of 2
        // or 4. A zero-length segment or a negative discriminant misses the whole sphere.
        var discriminant = half * half - squared * c;
        float? nearest = null;
        if (squared <= 1e-12f || discriminant < 0f)
        {
            return null;
        }

        var root = MathF.Sqrt(discriminant);
        // Both roots are tried. For a disc the nearer one may lie off the cap, and a segment
        // starting inside a sphere only meets it at the far root. The open range (0, 1) ignores a
        // touch at either endpoint.
        foreach (var t in new[] { (half - root) / squared, (half + root) / squared })
        {
            if (t > 0f && t < 1f && (nearest is null || t < nearest) &&
                Angle(segment.At(t) - Centre) <= CapAngle)
            {
                nearest = t;
                hit = segment.At(t);
            }
        }

        return nearest;
    }

    /// <summary>
    /// The angle between this direction from the centre and the facing; zero at the
    /// centre.
    /// </summary>
    private float Angle(Vector3 off)
    {
        if (off.LengthSquared() <= 1e-12f)
        {
            return 0f;
        }
        // Rounding can push the dot just past ±1, where Acos gives NaN.
        return MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Normalize(off), Facing), -1f, 1f));
    }

    private float? BoxEntry(Segment segment, float tolerance, out Vector3 hit)
    {
        hit = default;

        // In the wall's own axes.
        var (across, up, facing) = Axes();
        var offset = segment.Origin - Centre;
        var start = new Vector3(
            Vector3.Dot(offset, across), Vector3.Dot(offset, up), Vector3.Dot(offset, facing));
        var step = new Vector3(
            Vector3.Dot(segment.Delta, across), Vector3.Dot(segment.Delta, up), Vector3.Dot(segment.Delta, facing));
        var extent = WallHalfSize + new Vector3(tolerance);

        // Starting at zero means a segment that begins inside the box enters at t = 0, at its
        // origin.
        var enter = 0f;
        var leave = 1f;
        for (var axis = 0; axis < 3; axis++)
        {
            var s = start[axis];
            var d = step[axis];
            var limit = extent[axis];

            // Parallel to the slab: it misses unless it starts inside.
            if (MathF.Abs(d) < 1e-9f)
            {
                if (MathF.Abs(s) > limit)
                {
                    return null;
                }
                continue;
            }

            var t0 = (-limit - s) / d;
            var t1 = (limit - s) / d;
            (t0, t1) = (MathF.Min(t0, t1), MathF.Max(t0, t1));
            enter = MathF.Max(enter, t0);
            leave = MathF.Min(leave, t1);
            if (enter > leave)
            {
                return null;
            }
        }

        hit = segment.At(enter);
        return enter;
    }

    private (Vector3 Across, Vector3 Up, Vector3 Facing) Axes()
    {
        // Facing is horizontal, so it is perpendicular to UnitY and the cross product is already
        // unit length. For the default -Z facing, across is +X.
        var across = Vector3.Normalize(Vector3.Cross(Facing, Vector3.UnitY));
        return (across, Vector3.UnitY, Facing);
    }

    /// <summary>
    /// Kills every live shield this one overlaps, and leaves this one only
    /// <see cref="OverlapKillDelay"/> to live when it found any.
    /// </summary>
    protected internal override void OnAdded()
    {
        var manager = Manager;
        if (manager is not null)
        {
            // Only other SpellShields with life left are checked. Each overlapped one dies now,
            // while this one keeps OverlapKillDelay and stays passable meanwhile.
            foreach (var other in manager.Shields.OfType<SpellShield>()
                .Where(s => s != this && s.HitPoints > 0f && Overlaps(s)).ToList())
            {
                other.Kill();
                killTimer = OverlapKillDelay;
            }
        }

        // The physics world takes no meshes while it steps or once disposed.
        if (world.IsDisposed || world.IsStepping)
        {
            return;
        }

        (var vertices, var triangles) = Shape == ShieldShape.Wall ? WallMesh() : ShellMesh();
        mesh = world.AddStaticMesh(0, vertices, triangles, isLevel: false);
        mesh.Owner = this;
        mesh.Passable = IsPassable;
    }

    protected internal override void OnRemoved()
    {
        // The physics world lets no mesh go while it steps or once disposed.
        if (mesh is not null && !world.IsDisposed && !world.IsStepping)
        {
            world.RemoveStaticMesh(mesh);
        }
        mesh = null;
    }

    /// <summary>
    /// Half the wall's extent along its across, up and facing axes.
    /// </summary>
    public static readonly Vector3 WallHalfSize = new(0.2f, 3f, 6f);

    /// <summary>
    /// The wall's axis: along its facing from one end to the other.
    /// </summary>
    private Segment Line() => new(Centre - Facing * WallHalfSize.Z, Facing * WallHalfSize.Z * 2f);

    /// <summary>
    /// This segment with its Y dropped.
    /// </summary>
    private static Segment Flat(Segment s)
    {
        var origin = s.Origin with { Y = 0f };
        var delta = s.Delta with { Y = 0f };
        return new Segment(origin, delta);
    }

    /// <summary>
    /// Whether the two shells' edges, seen from above, cross at a point within both caps.
    /// </summary>
    private static bool CirclesCross(SpellShield a, SpellShield b)
    {
        var centreA = new Vector2(a.Centre.X, a.Centre.Z);
        var centreB = new Vector2(b.Centre.X, b.Centre.Z);
        var indicatorA = new Vector2(a.Facing.X, a.Facing.Z);
        var indicatorB = new Vector2(b.Facing.X, b.Facing.Z);

        var radiusA = a.ShellRadius;
        var radiusB = b.ShellRadius;
        var distance = Vector2.Distance(centreA, centreB);
        // The circles share a centre and a radius, so they coincide. Two spheres then always count
        // as crossing, since each cap is π.
        if (distance + MathF.Abs(radiusA - radiusB) <= float.Epsilon)
        {
            // One circle: they cross only where their caps meet.
            return Angle2(indicatorA, indicatorB) < a.CapAngle + b.CapAngle;
        }
        // Circles that only touch from outside do not cross.
        if (distance >= radiusA + radiusB)
        {
            return false;
        }
        // One circle lying wholly inside the other has no point on both edges.
        if (distance < MathF.Abs(radiusA - radiusB))
        {
            return false;
        }

        // This is the distance from centreA, along the centre line, to the chord. E.g. both radii
        // 5 and distance 6: along = 3 and sideways = 4, giving two points 4 either side of the
        // chord's midpoint.
        var along = (radiusA * radiusA - radiusB * radiusB + distance * distance) / (2f * distance);
        // The clamp keeps rounding from handing the square root a negative number.
        var sideways = MathF.Sqrt(MathF.Max(0f, radiusA * radiusA - along * along));
        var midpoint = centreA + (centreB - centreA) * along / distance;
        // (dy, -dx) is perpendicular to the centre line; it is scaled to length sideways.
        var across = new Vector2(centreB.Y - centreA.Y, -(centreB.X - centreA.X)) * sideways / distance;

        // They cross where an intersection lies within both caps.
        foreach (var point in new[] { midpoint + across, midpoint - across })
        {
            if (Angle2(indicatorB, point - centreB) <= b.CapAngle &&
                Angle2(indicatorA, point - centreA) <= a.CapAngle)
            {
                return true;
            }
        }
        return false;
    }

    private static float Angle2(Vector2 a, Vector2 b)
    {
        // A zero vector counts as angle 0, which lies inside any cap.
        if (a.LengthSquared() <= 1e-12f || b.LengthSquared() <= 1e-12f)
        {
            return 0f;
        }
        return MathF.Acos(Math.Clamp(Vector2.Dot(Vector2.Normalize(a), Vector2.Normalize(b)), -1f, 1f));
    }

    /// <summary>
    /// 8 rings of 16 strips and a pole: 129 vertices. The rings start one stack down from
    /// the pole.
    /// </summary>
    private (List<Vector3> Vertices, List<MeshTriangle> Triangles) ShellMesh()
    {
        (var across, var up, var facing) = Axes();

        // Index 0 is the pole; ring k (1 to 8) starts at index 1 + (k − 1)·16. Each stack steps
        // CapAngle/8: 22.5° for a sphere, whose last ring collapses onto the back pole, and 5.625°
        // for a disc.
        var vertices = new List<Vector3>(Slices * Stacks + 1) { Centre + facing * ShellRadius };
        for (var stack = 1; stack <= Stacks; stack++)
        {
            var elevation = CapAngle * stack / Stacks;
            for (var slice = 0; slice < Slices; slice++)
            {
                var around = MathF.Tau * slice / Slices;
                var ring = across * MathF.Cos(around) + up * MathF.Sin(around);
                vertices.Add(Centre + (facing * MathF.Cos(elevation) + ring * MathF.Sin(elevation)) * ShellRadius);
            }
        }

        var triangles = new List<MeshTriangle>();
        // Each triangle is added in both windings so the mesh blocks from either side. The shell
        // totals 32 + 7·64 = 480 triangles.
        void Both(int a, int b, int c)
        {
            triangles.Add(new MeshTriangle(a, b, c));
            triangles.Add(new MeshTriangle(a, c, b));
        }

        // The pole and the first ring.
        for (var slice = 0; slice < Slices; slice++)
        {
            Both(0, 1 + slice, 1 + (slice + 1) % Slices);
        }

        for (var stack = 1; stack < Stacks; stack++)
        {
            var inner = 1 + (stack - 1) * Slices;
            var outer = 1 + stack * Slices;
            for (var slice = 0; slice < Slices; slice++)
            {
                var after = (slice + 1) % Slices;
                Both(inner + slice, outer + slice, outer + after);
                Both(inner + slice, outer + after, inner + after);
            }
        }

        return (vertices, triangles);
    }

    /// <summary>
    /// The six faces of the box, each wound both ways.
    /// </summary>
    private (List<Vector3> Vertices, List<MeshTriangle> Triangles) WallMesh()
    {
        (var across, var up, var facing) = Axes();
        var size = WallHalfSize;

        var vertices = new List<Vector3>();
        // Bit 0 of the corner picks across, bit 1 up and bit 2 facing, negative when the bit is
        // clear. The box is 0.4 thick, 6 high and 12 long.
        for (var corner = 0; corner < 8; corner++)
        {
            vertices.Add(Centre
                + across * ((corner & 1) == 0 ? -size.X : size.X)
                + up * ((corner & 2) == 0 ? -size.Y : size.Y)
                + facing * ((corner & 4) == 0 ? -size.Z : size.Z));
        }

        // The faces in order are -across, +across, bottom, top, back and front.
        var faces = new[]
        {
            new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 },
            new[] { 2, 6, 7, 3 }, new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 },
        };
        var triangles = new List<MeshTriangle>();
        foreach (var f in faces)
        {
            // Each quad is split along its f[0]–f[2] diagonal, and both windings are added, making
            // 24 triangles in all.
            triangles.Add(new MeshTriangle(f[0], f[1], f[2]));
            triangles.Add(new MeshTriangle(f[0], f[2], f[3]));
            triangles.Add(new MeshTriangle(f[0], f[2], f[1]));
            triangles.Add(new MeshTriangle(f[0], f[3], f[2]));
        }

        return (vertices, triangles);
    }
}
