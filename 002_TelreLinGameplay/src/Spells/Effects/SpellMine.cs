using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Items;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Effects;

/// A mine laid by a shield spell: it arms a moment after it is laid, lights its fuse when
/// something steps on it or hits it, and blasts what is near once the fuse runs out.
/// <see cref="ChainStep"/> lets it lay the next mine of a chain.
public sealed class SpellMine : Entity
{
    /// Height above the ground the mine sits at.
    public const float Lift = 0.1f;

    /// Reach within which something stepping on it sets it off.
    public const float TouchRadius = 0.9f;

    /// <summary>
    /// The mine's own size as an entity, apart from the reach a touch needs.
    /// </summary>
    public const float MineRadius = 1f;

    /// Seconds after laying before a touch can set it off.
    public const float ArmTime = 0.7223334f;

    /// Fuse lit by a touch.
    public const float Fuse = 0.5f;

    /// Fuse lit by a hit.
    public const float DamageFuse = 0.1f;

    /// Reach of the blast.
    public const float BlastRadius = 3f;

    /// Past this distance from its owner the mine goes off.
    public const float OwnerRange = 30f;

    /// <summary>
    /// Seconds after laying before it lays the next mine of its chain.
    /// </summary>
    public const float ChainDelay = 0.1f;

    readonly PhysicsWorld world;
    readonly Vector3 ground;
    readonly ChainStep step;
    bool chained;

    float fuse;
    bool dead;

    public SpellMine(PhysicsWorld world, Character owner, Vector3 ground, Vector3 facing, Spell spell, ChainStep received)
    {
        this.world = world ?? throw new ArgumentNullException(nameof(world));
        Owner = owner;
        this.ground = ground;
        Facing = facing;
        Spell = spell;
        step = received.Spent();

        BlastDamage = SpellDamage.For(spell, SpellType.Shield, CastType.Force);
    }

    public Character? Owner { get; }
    public Spell Spell { get; }
    public Vector3 Facing { get; }

    /// Damages entities standing within <see cref="BlastRadius"/> when it goes off.
    public IReadOnlyList<DamageEntry> BlastDamage { get; }

    public override Vector3 Position
    {
        get
        {
            // Sits Lift above the ground point: ground y 0 gives y 0.1.
            return ground + (Vector3.UnitY * Lift);
        }
    }

    public override float Radius
    {
        get
        {
            return MineRadius;
        }
    }

    public override bool IsDamageable
    {
        get
        {
            return true;
        }
    }

    public override bool IsDead
    {
        get
        {
            return dead;
        }
    }

    public override bool IsRemovable
    {
        get
        {
            return dead;
        }
    }

    public bool IsArmed
    {
        get
        {
            return armTimer <= 0f;
        }
    }

    /// Whether its fuse is burning.
    public bool IsLit
    {
        get
        {
            return fuse > 0f;
        }
    }

    public override DamageResult Damage(DamageEntry damage, Entity? attacker, Vector3 attackPosition)
    {
        // Hits are ignored once dead, when amount times magnitude is zero, or when the attack has
        // neither Damage nor Status.
        if (dead || damage.Amount * damage.Magnitude == 0f || (damage.Attack & (AttackProperties.Damage | AttackProperties.Status)) == 0)
        {
            return DamageResult.None;
        }

        // Any hit, armed or not, sets the fuse to the short one.
        fuse = DamageFuse;
        return DamageResult.Damaged;
    }

    public void Kill()
    {
        dead = true;
    }

    /// Whether the mine actually went off, rather than being taken away by <see cref="Kill"/>.
    public bool HasGoneOff
    {
        get;
        private set;
    }

    public void Detonate()
    {
        // Goes off at most once. After Kill it never goes off, and HasGoneOff stays false.
        if (dead)
        {
            return;
        }

        dead = true;
        HasGoneOff = true;

        var manager = Manager;
        // Without a manager, or once the world is disposed, it still dies and counts as gone off,
        // but it gives no sound and no blast.
        if (manager != null && !world.IsDisposed)
        {
            foreach (var sound in SpellSounds.Blast(Spell))
            {
                manager.RaiseCue(this, new SoundCue(sound, SoundBank.Spells, Position, Vector3.UnitZ));
            }

            Blasts.Full(manager, world, Owner, this, BlastRadius, Position, BlastDamage, this);
        }
    }

    /// A burning fuse makes the mine a far greater danger.
    public override float Danger
    {
        get
        {
            return fuse > 0f ? 10000 : 1;
        }
    }

    public override void Update(float dt)
    {
        if (dead)
        {
            return;
        }

        // Chaining comes before the fuse, so a mine that blows this update still lays its next one
        // once its delay is up.
        Chain(dt);

        armTimer -= dt;
        // Only an unlit fuse is lit by a touch, so a touch never restarts a burning fuse or
        // lengthens a hit's shorter one.
        if (IsArmed && fuse <= 0f && Touched())
        {
            fuse = Fuse;
            Manager?.RaiseCue(this, new SoundCue("spell_mine_activate", SoundBank.Spells, Position, Vector3.UnitZ));
        }

        if (fuse > 0f)
        {
            fuse -= dt;
            if (fuse <= 0f)
            {
                Detonate();
                return;
            }
        }

        // Goes off once its owner is too far away.
        if (Owner != null && Vector3.DistanceSquared(Owner.Position, Position) > OwnerRange * OwnerRange)
        {
            Detonate();
        }
    }

    /// A missile, or a solid character standing on the ground, within reach sets it off.
    bool Touched()
    {
        var manager = Manager;
        return manager != null && manager.Query(Position, TouchRadius, false, false).Any(e => e is Missile || e is Character { IsEthereal: false, Body.Conditions.IsLevitating: false });
    }

    void Chain(float dt)
    {
        // A mine lays at most one follower, and only while its step says the chain goes on.
        if (chained || !step.Continues)
        {
            return;
        }

        chainTimer -= dt;
        // Waits until the timer is strictly below zero.
        if (chainTimer >= 0f)
        {
            return;
        }

        // Set before the checks, so a full entity list or no ground found ends the chain for good
        // instead of retrying.
        chained = true;
        // Chains stop once the manager holds 512 entities.
        if (Manager is { Entities.Count: < EntityManager.Capacity } manager
            && ShieldChain.NextGround(manager, world, Position, Position + step.Next + (Vector3.UnitY * 0.75f)) is { } next)
        {
            // The follower faces this mine's facing turned by the step. It is handed this step,
            // which its constructor spends.
            Lay(manager, world, Owner, next, Vector3.Transform(Facing, step.Turn), Spell, step);
        }
    }

    float chainTimer = ChainDelay;
    float armTimer = ArmTime;

    /// Lays one on <paramref name="ground"/>, bound to <paramref name="owner"/> — or to nothing,
    /// for a chain whose caster is gone.
    public static SpellMine Lay(EntityManager manager, PhysicsWorld world, Character? owner, Vector3 ground, Vector3 facing, Spell spell, ChainStep received)
    {
        ArgumentNullException.ThrowIfNull(manager);

        // The mine already standing where this one arrives goes.
        ShieldChain.Clear(manager, ground, 1f, null);

        // The old mine is cleared before the new one is added, so the clearing cannot take the new
        // one.
        var mine = new SpellMine(world, owner, ground, facing, spell, received);
        manager.Add(mine);
        return mine;
    }
}
