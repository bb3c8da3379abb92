using System.Numerics;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Spells;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Liquids;

/// <summary>
/// A lake or pool of water or lava.
/// </summary>
public sealed class Liquid : IMeshSurface
{
    /// <summary>The numeric identifier of the water material in the character collision.</summary>
    public const int WaterMaterial = 8;
    /// <summary>The numeric identifier of the lava material in the character collision.</summary>
    public const int LavaMaterial = 9;
    /// <summary>
    /// The amount of ice at which a vertex is frozen.
    /// </summary>
    public const float Frozen = 0.5f;
    /// <summary>
    /// How fast a liquid drifts back to its natural state, in freeze-units a second.
    /// </summary>
    public const float Drift = 0.1f;

    /// <summary>
    /// A safety limit on how many vertices a single call to <see cref="Freeze"/> selects.
    /// </summary>
    public const int MaxSelected = 2048;
    private readonly Vector3[] vertices;
    private readonly int[] triangles;
    private readonly float[] freeze;
    // The bounds of the vertices in body space, used to reject a ray which does not even cross their box.
    private readonly Vector3 low;
    private readonly Vector3 high;
    // The last selection of vertices and the corners already listed within it.
    private readonly List<int> selected = [];
    private readonly HashSet<int> seen = [];

    public Liquid(LiquidKind kind, Vector3[] vertices, int[] triangles, bool hasCollision, bool freezable, bool autoFreeze)
    {
        ArgumentNullException.ThrowIfNull(vertices);
        ArgumentNullException.ThrowIfNull(triangles);

        // The unsigned cast also rejects negative indices, so one comparison covers both ends of
        // the range.
        if (triangles.Length % 3 != 0 || triangles.Any(i => (uint)i >= (uint)vertices.Length))
        {
            throw new ArgumentException("a liquid's triangles must name its corners, three each", nameof(triangles));
        }

        this.Kind = kind;
        this.vertices = vertices;
        this.triangles = triangles;
        this.HasCollision = hasCollision;
        this.Freezable = freezable;
        this.AutoFreeze = autoFreeze;
        this.freeze = new float[vertices.Length];

        // Every vertex starts at its natural state, the same value Reset restores.
        Array.Fill(this.freeze, autoFreeze ? 1f : 0f);

        // An empty liquid gets a zero-sized box at the origin instead of the infinities an empty
        // min/max would need.
        this.low = vertices.Length == 0 ? Vector3.Zero : vertices.Aggregate(Vector3.Min);
        this.high = vertices.Length == 0 ? Vector3.Zero : vertices.Aggregate(Vector3.Max);
    }

    public LiquidKind Kind { get; }
    /// <summary>
    /// Whether the liquid meets rays as its own triangles.
    /// </summary>
    public bool HasCollision { get; }
    /// <summary>
    /// Whether the liquid accepts ice.
    /// </summary>
    public bool Freezable { get; }
    /// <summary>
    /// Whether the liquid starts out frozen.
    /// </summary>
    public bool AutoFreeze { get; }
    /// <summary>
    /// The corners of the liquid, in body space.
    /// </summary>
    public IReadOnlyList<Vector3> Vertices => this.vertices;
    /// <summary>
    /// The indices of the triangles, three at a time, into <see cref="Vertices"/>.
    /// </summary>
    public IReadOnlyList<int> Triangles => this.triangles;
    public int TriangleCount => this.triangles.Length / 3;
    /// <summary>
    /// The current amounts of ice of the vertices; a vertex is frozen from <see cref="Frozen"/> on.
    /// </summary>
    public ReadOnlySpan<float> FreezeValues => this.freeze;

    /// <summary>
    /// Counts the changes of the ice.
    /// </summary>
    public int Version { get; private set; }

    public Matrix4x4 World
    {
        get;
        set
        {
            field = value;
            // A singular transform falls back to the identity, so rays are then tested in world
            // space.
            this.toLocal = Matrix4x4.Invert(value, out Matrix4x4 inverse) ? inverse : Matrix4x4.Identity;
        }
    } = Matrix4x4.Identity;

    /// <summary>
    /// The numeric identifier of the material settings which the collision uses.
    /// </summary>
    public int LiquidMaterial => this.Kind == LiquidKind.Water ? WaterMaterial : LavaMaterial;
    /// <summary>
    /// Whether the player and the characters slip on it, which is so for water only.
    /// </summary>
    public bool Slippery => this.Kind == LiquidKind.Water;
    private Matrix4x4 toLocal = Matrix4x4.Identity;
    public int Key { get; set; } = -1;

    /// <summary><see langword="true" /> if at least one corner of the triangle is frozen.</summary>
    public bool IsSolid(int a, int b, int c) => this.freeze[a] >= Frozen || this.freeze[b] >= Frozen || this.freeze[c] >= Frozen;
    /// <summary><see langword="true" /> if at least one corner of the triangle is frozen.</summary>
    public bool IsIce(int triangle)
    {
        // Triangle n uses entries 3n to 3n+2. The index is not range-checked here.
        int i = triangle * 3;

        return this.freeze[this.triangles[i]] >= Frozen
            || this.freeze[this.triangles[i + 1]] >= Frozen
            || this.freeze[this.triangles[i + 2]] >= Frozen;
    }

    /// <summary>
    /// Lets an auto-frozen liquid refreeze and a fluid one thaw, at the speed of <see cref="Drift" />.
    /// </summary>
    public void Step(float dt)
    {
        // Zero, negative, NaN and infinite steps are ignored, so a bad frame time never moves the
        // ice.
        if (dt <= 0f || !float.IsFinite(dt))
        {
            return;
        }

        // An auto-frozen liquid cannot freeze any further than full ice, while a fluid one cannot thaw any further than fluid.
        float drift = this.AutoFreeze ? Drift * dt : -Drift * dt;
        // An auto-frozen liquid is kept within [-1, 1] and a fluid one within [0, 2]. The clamp
        // also pulls in any value that Freeze or FreezeAll pushed outside that range. For example,
        // with dt = 0.5 an auto-frozen vertex at 0.4 rises to 0.45, still below Frozen.
        float low = this.AutoFreeze ? -1f : 0f;
        float high = this.AutoFreeze ? 1f : 2f;
        bool changed = false;

        for (int i = 0; i < this.freeze.Length; i++)
        {
            float value = Math.Clamp(this.freeze[i] + drift, low, high);
            // The version only moves if some value actually changed, so a liquid at rest does not
            // bump it every frame.
            changed |= value != this.freeze[i];
            this.freeze[i] = value;
        }

        this.Version += changed ? 1 : 0;
    }
    /// <summary>
    /// Puts back the state of the liquid which was built in: full ice for an auto-frozen liquid, otherwise fluid.
    /// </summary>
    public void Reset()
    {
        Array.Fill(this.freeze, this.AutoFreeze ? 1f : 0f);
        // The version always moves here, even if the values were already at rest.
        this.Version++;
    }
    /// <summary>
    /// Freezes or thaws every vertex by the given amount.
    /// </summary>
    public void FreezeAll(float amount)
    {
        if (!this.Freezable || amount == 0f || !float.IsFinite(amount))
        {
            return;
        }

        // Nothing is clamped here. Values can leave the drift range until the next Step pulls them
        // back in.
        for (int i = 0; i < this.freeze.Length; i++)
        {
            this.freeze[i] += amount;
        }

        this.Version++;
    }
    /// <summary>
    /// Converts damage entries which a spell has done into an amount of ice to freeze or thaw; cold and, on lava, water freeze,
    /// while fire thaws.
    /// </summary>
    /// <param name="kind">The kind of the liquid.</param>
    /// <param name="damages">The damages of the spell, each with an element and a magnitude.</param>
    /// <param name="multiplier">The bonus grade of the cast, multiplying the amount of the spell itself.</param>
    /// <returns>The amount which the liquid will freeze or thaw by; between <c>-3</c> and <c>3</c> times <paramref name="multiplier"/>.</returns>
    public static float Amount(LiquidKind kind, IEnumerable<DamageEntry> damages, float multiplier)
    {
        ArgumentNullException.ThrowIfNull(damages);

        float cold = 0f, water = 0f, fire = 0f;

        foreach (DamageEntry damage in damages)
        {
            // An entry with several element flags counts toward each of them.
            cold += damage.Element.HasFlag(Elements.Cold) ? damage.Magnitude : 0f;
            water += damage.Element.HasFlag(Elements.Water) ? damage.Magnitude : 0f;
            fire += damage.Element.HasFlag(Elements.Fire) ? damage.Magnitude : 0f;
        }

        // Water only freezes lava. On water it has no effect.
        float raw = cold - fire + (kind == LiquidKind.Lava ? water : 0f);

        // The curve saturates toward ±3. For example, raw = 1 gives 3 × (1 − 0.75³) = 3 × 0.578125
        // ≈ 1.73, while raw = 0 gives 0.
        return 3 * MathF.Sign(raw) * (1f - MathF.Pow(1f - 0.25f, 3f * MathF.Abs(raw))) * multiplier;
    }
    /// <summary>
    /// Freezes or thaws every vertex which the given fan of rays reaches.
    /// </summary>
    /// <param name="origin">The point from which the rays are cast, in world space.</param>
    /// <param name="direction">
    /// The direction of the fan, of which the length in the XZ-plane is the reach of the rays.
    /// </param>
    /// <param name="spread">The angle of the fan.</param>
    /// <param name="amount">How much the rays freeze the vertices.</param>
    /// <param name="reach">Optionally limits the reach of each ray, given the origin and the ray at full length.</param>
    /// <remarks>
    /// Rays are cast at even steps across <paramref name="spread"/>; a corner is selected if it lies within the reach of a ray
    /// and within one step of its direction.
    /// </remarks>
    public void Freeze(Vector3 origin, Vector3 direction, float spread, float amount, Func<Vector3, Vector3, float> reach = null)
    {
        if (!this.Freezable || amount == 0f || !float.IsFinite(amount))
        {
            return;
        }

        // Only the horizontal length is the reach. The vertical part of the direction is ignored.
        float length = new Vector2(direction.X, direction.Z).Length();

        if (length <= 0f || spread <= 0f)
        {
            return;
        }

        // A spread narrower than π/4 gives zero here, which leaves a single centre ray. For
        // example, spread = π/2 gives rays = 2, so five rays are cast with delta = π/10 (18°),
        // spanning ±36°.
        int rays = (int)MathF.Floor(spread / (MathF.PI / 4f));
        float delta = spread / (2 * rays + 1);
        // A corner counts for a ray if its angle from that ray is at most delta, meaning its
        // cosine is at least this value.
        float cos = MathF.Cos(delta);

        // A yaw of 0 points along +Z.
        float yaw = MathF.Atan2(direction.X, direction.Z);


        // Carried to the directions of the rays of the fan, having undone the transform of the liquid earlier.
        Vector3 center = Vector3.Transform(origin, this.toLocal);

        // The lists are reused between calls rather than reallocated, so each call starts by
        // emptying them.
        this.selected.Clear();
        this.seen.Clear();

        // The cap is checked in both loops, so no call lists more than MaxSelected corners.
        for (int k = -rays; k <= rays && this.selected.Count < MaxSelected; k++)
        {
            // The sine gives the X and the cosine the Z, matching the yaw above.
            float angle = yaw + k * delta;
            Vector3 ray = new(MathF.Sin(angle), 0f, MathF.Cos(angle));
            // The callback receives the world-space origin and the full-length ray. Its answer is
            // clamped to [0, length].
            float far = reach is null ? length : Math.Clamp(reach(origin, ray * length), 0f, length);
            Vector3 unit = Vector3.TransformNormal(ray, this.toLocal);

            // A transform that turns the ray vertical leaves no horizontal heading, so that ray is
            // skipped.
            if (new Vector2(unit.X, unit.Z).LengthSquared() < 1e-12f)
            {
                continue;
            }

            Vector2 span = Vector2.Normalize(new Vector2(unit.X, unit.Z));

            for (int i = 0; i < this.vertices.Length && this.selected.Count < MaxSelected; i++)
            {
                Vector2 relative = new(this.vertices[i].X - center.X, this.vertices[i].Z - center.Z);
                float distance = relative.Length();

                // A corner exactly at the centre has no direction, so it is taken by every ray
                // that reaches it without dividing by zero.
                if (distance > far || distance > 0f && Vector2.Dot(relative / distance, span) < cos)
                {
                    continue;
                }

                // A flat lake shares a glancing vertex with the ray next to it, and would be refrozen on the same ground by all the rays in between.
                if (!this.seen.Contains(i))
                {
                    this.selected.Add(i);
                    this.seen.Add(i);
                }
            }
        }

        foreach (int index in this.selected)
        {
            this.freeze[index] += amount;
        }

        // The version only moves if at least one corner was listed.
        this.Version += this.selected.Count > 0 ? 1 : 0;
    }
    /// <summary>
    /// Casts a ray into the collision of the triangles of the liquid.
    /// </summary>
    /// <param name="from">The start of the ray, in world space.</param>
    /// <param name="to">The end of the ray, in world space.</param>
    /// <param name="skipLiquid">Whether not to select any of the triangles which are fluid.</param>
    /// <param name="skipFrozen">Whether not to select any of the triangles which are on ice.</param>
    /// <param name="point">The earliest point at which the ray crosses a triangle.</param>
    /// <param name="normal">The normal to the nearest triangle, by its winding.</param>
    /// <returns><see langword="true" /> if the ray met a triangle; otherwise <see langword="false" />.</returns>
    public bool Meets(Vector3 from, Vector3 to, bool skipLiquid, bool skipFrozen, out Vector3 point, out Vector3 normal)
    {
        point = default;
        normal = default;

        // With both kinds skipped no triangle could match, so the loops are not run.
        if (!this.HasCollision || skipLiquid && skipFrozen)
        {
            return false;
        }

        Vector3 a = Vector3.Transform(from, this.toLocal), b = Vector3.Transform(to, this.toLocal);

        // If the segment's box and the vertices' box do not overlap, no triangle can be met.
        if (Vector3.Max(a, b) is var c && Vector3.Min(a, b) is var d
            && (c.X < this.low.X || c.Y < this.low.Y || c.Z < this.low.Z || d.X > this.high.X || d.Y > this.high.Y || d.Z > this.high.Z))
        {
            return false;
        }

        Vector3 direction = b - a;
        // Hits are measured as a fraction along the segment, from 0 at the start to 1 at the end.
        float nearest = float.MaxValue;

        for (int i = 0; i < this.TriangleCount; i++)
        {
            bool ice = this.IsIce(i);
            // A triangle counts as ice as soon as one of its corners is frozen.
            if (ice && skipFrozen || !ice && skipLiquid)
            {
                continue;
            }

            Vector3 v1 = this.vertices[this.triangles[i * 3]];
            Vector3 v2 = this.vertices[this.triangles[i * 3 + 1]];
            Vector3 v3 = this.vertices[this.triangles[i * 3 + 2]];

            if (Hit(a, direction, v1, v2, v3) is float along && along < nearest)
            {
                nearest = along;
                // The normal follows the triangle's winding and is in body space until it is
                // carried back below.
                normal = Vector3.Normalize(Vector3.Cross(v2 - v1, v3 - v1));
            }
        }

        if (nearest == float.MaxValue)
        {
            return false;
        }

        // The hit is found in body space and returned in world space.
        point = Vector3.Transform(a + direction * nearest, this.World);
        normal = Vector3.Normalize(Vector3.TransformNormal(normal, this.World));

        return true;
    }
    /// <summary>
    /// Möller–Trumbore: how far along <paramref name="origin"/> + <c>s</c> × <paramref name="direction"/> the ray meets the triangle,
    /// <c>0</c>=<paramref name="origin"/>,<c>1</c>=<paramref name="origin"/> + <paramref name="direction"/> if at all.
    /// </summary>
    private static float? Hit(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 edge1 = b - a, edge2 = c - a;
        Vector3 p = Vector3.Cross(direction, edge2);
        float determinant = Vector3.Dot(edge1, p);

        // The absolute value lets both faces be hit, whatever the winding.
        if (MathF.Abs(determinant) < 1e-12f)
        {
            return null; // parallel to the triangle
        }

        Vector3 s = origin - a;
        float u = Vector3.Dot(s, p) / determinant;

        // The small tolerance lets rays that graze an edge or corner still count as hits.
        if (u < -1e-5f)
        {
            return null;
        }

        Vector3 q = Vector3.Cross(s, edge1);
        float v = Vector3.Dot(direction, q) / determinant;
        float t = Vector3.Dot(edge2, q) / determinant;

        // Only hits within the segment (t between 0 and 1) are returned. A hit beyond its end is
        // dropped.
        return v < -1e-5f || u + v > 1f + 1e-5f || t < 0f || t > 1f ? null : t;
    }
}
