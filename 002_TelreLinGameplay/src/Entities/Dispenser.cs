using System.Numerics;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Entities;

/// <summary>
/// A creature dispenser placed in a level: it lets creatures out one at a time, at a fixed period, until its counts run
/// out or it is destroyed.
/// </summary>
public sealed class Dispenser : Entity
{
    /// <summary>
    /// How hardy it is, in damage points.
    /// </summary>
    public const float HitPointsMax = 500;

    /// <summary>
    /// The radius of its collision capsule.
    /// </summary>
    public const float CapsuleRadius = 1.25f;

    /// <summary>
    /// How tall that capsule is, between its round ends.
    /// </summary>
    public const float CapsuleLength = 2f;

    /// <summary>
    /// How far the collision capsule is meant to be lifted above the ground.
    /// </summary>
    public const float Lift = 1.75f;

    private readonly PhysicsWorld world;
    private readonly PhysicsBody body;

    // The kinds and counts side by side, as the scene file listed them.

    private readonly List<string> kinds;
    private readonly List<int> counts;
    private readonly Random random;
    private readonly Vector3 position;

    private float timer;
    // What the creatures let out are told; a dispenser that is never activated sends them to attack.
    private Order order = Order.Attack;
    private ReactTo reactTo;

    /// <summary>
    /// Creates a dispenser for a level, with a kinematic collision capsule at its place.
    /// </summary>
    public Dispenser(
        PhysicsWorld world,
        Dispensers model,
        Vector3 position,
        Vector3 facing,
        IReadOnlyList<string> kinds,
        IReadOnlyList<int> counts,
        float period,
        bool active,
        int seed = 0)
    {
        // The world is kept to create creatures in and to take the capsule out of on removal.
        this.world = world ?? throw new ArgumentNullException(nameof(world));

        ArgumentNullException.ThrowIfNull(kinds);
        ArgumentNullException.ThrowIfNull(counts);

        // Any NaN or infinity in a component makes the sum non-finite; so does a sum of huge
        // finite values that overflows.
        if (!float.IsFinite(period) || !float.IsFinite(position.X + position.Y + position.Z))
            throw new ArgumentOutOfRangeException(nameof(period), period, "the period and the place must be finite");

        Model = model;
        this.position = position;
        Facing = facing;
        Period = period;
        IsActive = active;

        // The same seed gives the same sequence of picks, and the same seeds for each creature let
        // out.
        this.random = new Random(seed);
        this.kinds = [.. kinds];
        // Counts beyond the number of kinds are dropped; there may still be fewer counts than
        // kinds.
        this.counts = [.. counts.Take(kinds.Count)];

        // A kinematic capsule at the dispenser's place, tagged with the dispenser.

        body = world.AddBody(
            new CapsuleShape(CapsuleRadius, CapsuleLength),
            position,
            1,
            BodyOptions.Kinematic);

        // The tag lets whatever a physics contact reports lead back to the dispenser.
        body.Tag = this;
    }

    /// <summary>
    /// Gets the dispenser out of the level file.
    /// </summary>
    public Dispensers Model { get; }

    /// <summary>
    /// Gets the way it faces; what it lets out is turned to face this way.
    /// </summary>
    public Vector3 Facing { get; }

    /// <summary>
    /// Gets the pause between the creatures it lets out, in seconds.
    /// </summary>
    public float Period { get; }

    /// <summary>
    /// Gets how many of each kind are left to come out - they are taken off as they are let out.
    /// </summary>
    public IReadOnlyList<int> Counts => counts;

    /// <summary>
    /// Gets the strength left to it.
    /// </summary>
    public float HitPoints { get; private set; } = HitPointsMax;

    /// <summary>
    /// Gets a value indicating whether it is letting creatures out.
    /// </summary>
    public bool IsActive { get; private set; }

    /// <inheritdoc />
    public override Vector3 Position => position;

    /// <inheritdoc />
    public override float Radius => CapsuleRadius;

    /// <inheritdoc />
    public override bool IsDamageable => true;

    /// <inheritdoc />
    public override bool IsDead => HitPoints <= 0;

    /// <inheritdoc />
    public override bool IsRemovable => IsDead;

    /// <summary>
    /// Gets the collision body a spell strikes.
    /// </summary>
    public PhysicsBody Body => body;

    /// <summary>
    /// Begins letting creatures out, with the order they are given and what they react to.
    /// </summary>
    public void Activate(Order order = Order.Attack, ReactTo reactTo = ReactTo.None) =>
        (IsActive, this.order, this.reactTo) = (true, order, reactTo);

    /// <summary>
    /// Brings it down - what taking its strength from it does.
    /// </summary>
    public void Kill() => HitPoints = 0;

    /// <inheritdoc />
    public override DamageResult Damage(DamageEntry damage, Entity? attacker, Vector3 attackPosition)
    {
        // Truncated toward zero: 2.7 takes 2, and anything under 1 takes nothing and is deflected.
        float amount = MathF.Truncate(damage.Amount * damage.Magnitude);

        // A NaN or infinite amount leaves the dispenser unchanged.
        if (IsDead || !float.IsFinite(amount))
            return DamageResult.None;

        if (amount <= 0)
            return DamageResult.Deflected;

        HitPoints -= amount;

        return DamageResult.Damaged;
    }

    /// <inheritdoc />
    protected internal override IEnumerable<PhysicsBody> Bodies => [body];

    /// <inheritdoc />
    public override void Update(float dt)
    {
        if (!IsActive || IsDead)
            return;

        // timer starts at 0, so the first creature comes out on the first update once active. With
        // a Period of 3 and dt of 1, one comes out every third update after that.
        if ((timer -= dt) > 0)
            return;

        // The timer is reset rather than added to, so overshoot is dropped and a long dt lets out
        // at most one creature.
        timer = Period;

        // Let one out and start again; once there is nothing left to let out the dispenser stops.

        if (!LetOut())
            HitPoints = 0;
    }

    private bool LetOut()
    {
        EntityManager? manager = Manager;

        if (kinds.Count == 0 || manager is null)
            return false;

        // Kinds with nothing left are taken out, unless there is only one count.

        if (counts.Count != 1)
        {
            // Walking backward keeps RemoveAt from shifting indices not yet visited; kinds is
            // trimmed in step to keep the pairs lined up.
            for (int index = counts.Count - 1; index >= 0; index--)
            {
                if (counts[index] == 0)
                {
                    counts.RemoveAt(index);
                    kinds.RemoveAt(index);
                }
            }
        }

        // Returning false here brings the dispenser down.
        if (kinds.Count == 0)
            return false;

        int pick = random.Next(kinds.Count);
        // A single count is shared by every kind: any kind may be picked, and counts[0] is the one
        // that goes down.
        int left = counts.Count == 1 ? 0 : pick;

        // left passes the end when there are fewer counts than kinds; a negative count also stops
        // the dispenser.
        if (left >= counts.Count || counts[left] <= 0)
            return false;

        // With too many entities about nothing comes out, but the count still goes down.

        if (manager.Entities.Count < EntityManager.Capacity)
        {
            (CharacterTemplate template, CharacterAnimations animations)? entry = manager.Bestiary?.Find(kinds[pick]);

            // An unknown kind, or a missing bestiary, lets nothing out, yet the count below still
            // goes down.
            if (entry is not null)
            {
                (CharacterTemplate template, CharacterAnimations animations) = entry.Value;

                // Each creature gets its own Random, seeded from the dispenser's, so one seed
                // reproduces a whole run.
                Character creature = new(template, world, position, 1, new Random(random.Next()), animations);

                manager.Add(creature);

                creature.Body.Face(Facing);

                // It is given the dispenser's order.

                creature.Mind?.Give(new GiveOrderSpec(order, reactTo), false);

                creature.GoToAnimation("spawn", 0.001f);
            }
        }

        // The count drops even when no creature came out, so a full level or an unknown kind still
        // uses up the dispenser.
        counts[left]--;

        return true;
    }

    /// <inheritdoc />
    protected internal override void OnRemoved()
    {
        // Guards against removing the capsule twice or from a world already disposed.
        if (!body.IsRemoved && !world.IsDisposed)
            world.Remove(body);
    }
}
