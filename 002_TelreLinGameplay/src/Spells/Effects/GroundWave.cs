using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
///     A ground wave: it skims the surface at a fixed velocity, following the ground, and dies on a wall, a shield,
///     ground too steep to climb or once its range runs out. Every damageable entity it touches is dealt the
///     wave's damage once.
/// </summary>
public sealed class GroundWave : Entity
{
    /// <summary>How far the wave reaches around its foot.</summary>
    public const float Reach = 1f;

    /// <summary>The least upward normal a surface must have to count as ground the wave can travel on.</summary>
    public const float Floor = 0.7f;

    private readonly PhysicsWorld world;
    private readonly IReadOnlyList<DamageEntry> damage;
    private readonly Vector3 velocity;
    private Vector3 position;
    private float rangeLeft;
    /// <summary>
    /// Compared by reference, so each entity is hit at most once however many frames it stays in
    /// reach, even if it overrides equality.
    /// </summary>
    private readonly HashSet<Entity> hit = new HashSet<Entity>(ReferenceEqualityComparer.Instance);

    private GroundWave(PhysicsWorld world, Character owner, Vector3 floor, Vector3 velocity, float range,
        IReadOnlyList<DamageEntry> damage)
    {
        this.world = world;
        Owner = owner;
        position = floor;
        this.velocity = velocity;
        rangeLeft = range;
        this.damage = damage;
        // The owner is in the set from the start, so Update never damages the caster.
        hit.Add(owner);
    }

    /// <summary>The caster, and the one this wave will not hit.</summary>
    public Character Owner { get; }

    /// <summary>The entities this wave has hit, its owner among them.</summary>
    public IReadOnlyCollection<Entity> HitList => hit;

    /// <summary>The wave's foot, on the ground.</summary>
    public override Vector3 Position => position;

    /// <summary>The wave's reach.</summary>
    public override float Radius => Reach;

    /// <summary>True once the range runs out or it dies against an obstacle.</summary>
    public override bool IsDead => rangeLeft <= 0f;

    /// <summary>True once it is dead.</summary>
    public override bool IsRemovable => IsDead;

    /// <summary>Casts a wave from the ground under <paramref name="from" /> along <paramref name="direction" />.</summary>
    /// <param name="direction">Its heading on the ground; the height is ignored.</param>
    /// <param name="range">The metres it travels before it dies.</param>
    /// <returns>The wave, or <see langword="null" /> if there is nothing to cast or no ground under it.</returns>
    public static GroundWave? Launch(Character owner, Vector3 from, Vector3 direction, float speed, float range,
        IReadOnlyList<DamageEntry> damage)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(damage);

        var flat = direction;
        flat.Y = 0;
        var manager = owner.Manager;
        // Gives up when the manager already holds 512 entities, or when the heading has no ground
        // component (such as a cast straight down), which could not be normalized.
        if (manager is null || owner.World.IsDisposed || manager.Entities.Count >= EntityManager.Capacity || flat.LengthSquared() <= 1E-12f)
        {
            return null;
        }

        // Probes from a metre above to three metres below the cast point, so the caster may stand
        // up to three metres above the ground.
        var start = owner.World.CastSegment(from + Vector3.UnitY, from - 3 * Vector3.UnitY);
        if (start is not { Normal.Y: >= GroundWave.Floor })
        {
            return null;
        }

        var wave = new GroundWave(owner.World, owner, start.Value.Position, Vector3.Normalize(flat) * speed, range, damage);
        manager.Add(wave);
        return wave;
    }

    public override void Update(float dt)
    {
        if (IsDead || world.IsDisposed || Manager is not { } manager)
        {
            return;
        }

        var stride = velocity * dt;
        var next = position + stride;
        // Probes a metre above and below the next foot, so each step can climb or drop up to a
        // metre. Finding nothing, or a surface whose upward normal is below Floor, kills the wave.
        var hitGround = world.CastSegment(next + Vector3.UnitY, next - Vector3.UnitY);
        if (hitGround is not { Normal.Y: >= GroundWave.Floor })
        {
            rangeLeft = 0;
            return;
        }

        var move = new Segment(position, hitGround.Value.Position - position);
        // The wall cast runs a metre above the ground, so the ground under the wave does not count
        // as a wall.
        if (manager.Shields.Any(s => s.Blocks(move.Origin, move.Origin + move.Delta, GroundWave.Reach, out _))
            || world.CastSegment(position + Vector3.UnitY, hitGround.Value.Position + Vector3.UnitY) is not null)
        {
            rangeLeft = 0;
            return;
        }

        position = hitGround.Value.Position;
        // Range is spent by the planned stride, not the slope distance moved. A range of 10 at
        // speed 5 lasts two seconds on any terrain.
        rangeLeft -= stride.Length();
        foreach (var entity in manager.Query(position, GroundWave.Reach))
        {
            // Add returns false for anything already hit, the owner included.
            if (entity.IsDamageable && hit.Add(entity))
            {
                entity.Damage(damage, Owner, position);
            }
        }
    }
}
