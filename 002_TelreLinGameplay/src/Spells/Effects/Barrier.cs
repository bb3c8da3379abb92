using System.Numerics;

using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
/// A damageable standing ball raised by a barrier spell. It is sized from the spell's scale, and a solid one adds a colliding ball to the physics world. It decays on its own, strikes what touches it, raises the next ball of its chain, and breaks once its hit points run out.
/// </summary>
public sealed class Barrier : Entity
{
    /// <summary>How far the ball is lifted off the ground.</summary>
    public const float Lift = 0.05f;

    /// <summary>How long a ball waits before the next ball of the chain is raised, in seconds.</summary>
    public const float ChainDelay = 0.075f;

    /// <summary>The period of the self-decay, in seconds.</summary>
    public const float DecayStep = 0.2f;

    /// <summary>The hit points one decay step costs.</summary>
    public const float DecayAmount = 10f;

    /// <summary>How long a broken barrier sinks into the ground before it is gone, in seconds.</summary>
    public const float SinkTime = 0.25f;

    /// <summary>The reach of the lightning a barrier strikes with.</summary>
    public const float BoltRange = 1f;

    /// <summary>The radius of the blast an arcane or life barrier gives as it breaks.</summary>
    public const float BlastRadius = 5f;

    private const Elements Geysers = Elements.Water | Elements.Cold | Elements.Fire | Elements.Lightning | Elements.Steam | Elements.Poison;
    private const Elements Volcanoes = Elements.Water | Elements.Cold | Elements.Fire | Elements.Steam | Elements.Poison;

    private readonly PhysicsWorld world;
    private readonly Vector3 ground;
    /// <summary>The chain step this ball passes on to the next.</summary>
    private readonly ChainStep step;
    private StaticMesh? mesh;
    private bool chained;
    private float chainTimer = ChainDelay;

    private Barrier(PhysicsWorld world, Character owner, Vector3 ground, Vector3 facing, float scale, Spell spell, Barriers rules, IReadOnlyList<DamageEntry> damage, BarrierHits hits, ChainStep received)
    {
        this.world = world;
        Owner = owner;
        this.ground = ground;
        Facing = facing;
        Scale = scale;
        Spell = spell;
        ContactDamage = damage;
        Hits = hits;
        (IsSolid, HitPoints, Armour) = (rules.Solid, rules.Hp, rules.Armor);
        MaxHitPoints = HitPoints;
        BarrierRadius = rules.SegmentRadius * scale;
        step = received.Spent();
        (effectTime, iceTime) = EffectTimes(spell);
    }

    /// <summary>The caster the barrier's strikes are credited to.</summary>
    public Character Owner { get; }

    /// <summary>The cast, its element shaping how it is struck.</summary>
    public Spell Spell { get; }

    /// <summary>The way the barrier stands — the direction a following barrier is turned from.</summary>
    public Vector3 Facing { get; }

    /// <summary>The ball's centre on the ground, before it is lifted.</summary>
    public Vector3 Ground => ground;

    /// <summary>The scale the barrier was raised at.</summary>
    public float Scale { get; }

    /// <summary>Whether the ball is solid.</summary>
    public bool IsSolid { get; }

    /// <summary>Its remaining hit points.</summary>
    public float HitPoints { get; private set; }

    /// <summary>Its hit points, as cast.</summary>
    public float MaxHitPoints { get; }

    /// <summary>The flat amount a hit on a solid barrier is reduced by.</summary>
    public int Armour { get; }

    /// <summary>The damage each struck body takes.</summary>
    public IReadOnlyList<DamageEntry> ContactDamage { get; }

    /// <inheritdoc />
    public override float Danger => ContactDamage.Sum(d => d.Magnitude);

    /// <summary>The memory of which entities have been struck — one shared by a cast's whole chain.</summary>
    public BarrierHits Hits { get; }

    /// <summary>The colliding ball's radius.</summary>
    public float BarrierRadius { get; }

    /// <summary>Whether the barrier still strikes.</summary>
    public bool IsStriking => !IsSolid || effectTime > 0f;

    /// <inheritdoc />
    public override Vector3 Position => ground + Vector3.UnitY * (BarrierRadius + Lift);

    /// <inheritdoc />
    public override float Radius => BarrierRadius;

    /// <inheritdoc />
    public override bool IsDamageable => true;

    /// <inheritdoc />
    public override bool IsDead => HitPoints <= 0f;

    /// <inheritdoc />
    public override bool IsRemovable => broken && sinkTimer <= 0f;

    private float decayTimer;
    private float effectTime;
    private float iceTime;
    private float sinkTimer;
    private bool broken;

    /// <summary>Brings the hit points down to zero, if they are above it.</summary>
    public void Kill() => HitPoints = MathF.Min(HitPoints, 0f);

    /// <summary>Raises a barrier at <paramref name="ground" />, turned to <paramref name="facing" /> and sized by <paramref name="scale" />, clearing the ground beneath it and striking what stands there once, unless it is already in <paramref name="hits" />.</summary>
    public static Barrier Raise(EntityManager manager, PhysicsWorld world, Character owner, Vector3 ground, Vector3 facing, float scale, Spell spell, IReadOnlyList<DamageEntry> damage, BarrierHits hits, ChainStep received)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(hits);
        if (ShieldRules.For(spell, CastType.Force) is not Barriers rules) throw new ArgumentException("not a barrier spell", nameof(spell));
        // With a segment radius of 1 at scale 2, the ground is cleared within 1.6 and foes are
        // struck within 2.5.
        float radius = rules.SegmentRadius * scale;
        ShieldChain.Clear(manager, ground, radius * .8f, hits);
        Barrier barrier = new(world, owner, ground, facing, scale, spell, rules, damage, hits, received);
        manager.Add(barrier);
        // A non-solid barrier strikes with an empty list, yet still marks what stands there as
        // struck, so its touch skips them until the memory runs out.
        IReadOnlyList<DamageEntry> strikes = !rules.Solid ? [] : SpellDamage.For(spell, SpellType.Projectile, CastType.Area);
        foreach (Entity struck in manager.Query(ground, radius * 1.25f))
            if (struck.IsDamageable && !ReferenceEquals(struck, barrier) && !ReferenceEquals(struck, owner) && !hits.Contains(struck)
                && (struck is not Barrier other || !ReferenceEquals(other.Hits, hits)))
            {
                struck.Damage(strikes, owner, ground);
                hits.Add(struck);
            }
        return barrier;
    }

    /// <inheritdoc />
    public override void Update(float dt)
    {
        if (IsDead)
        {
            // A ball killed by a hit between updates breaks here, once; later updates only run
            // down the sink timer.
            if (broken) sinkTimer -= dt; else Break();
            return;
        }
        effectTime -= dt;
        iceTime -= dt;
        // A pure ice barrier, without earth, breaks once its ice time runs out.
        if (iceTime < 0f && (Spell.Element & (Elements.Earth | Elements.Ice)) == Elements.Ice) HitPoints = 0f;
        Chain(dt);
        Hits.Tick(this, dt);
        decayTimer -= dt;
        // The timer starts at zero, so the first update already costs a step; then one step per
        // 0.2 s, 50 hit points a second, at most one per update.
        if (decayTimer < 0f)
        {
            HitPoints -= DecayAmount;
            decayTimer += DecayStep;
        }
        if (!IsDead && IsStriking) StrikeTouching();
        // Breaks in the same update that decay or ice kills it, so the next update only sinks.
        if (IsDead) Break();
    }

    private void StrikeTouching()
    {
        EntityManager? manager = Manager;
        if (manager is null) return;
        float searchHeight = IsSolid ? 2f * BarrierRadius : BarrierRadius;
        // The list is taken before any target is struck, so striking cannot change the sequence
        // being walked; the union drops targets both queries find.
        foreach (Entity target in manager.Query(Position - Vector3.UnitY * BarrierRadius, searchHeight)
                                         .Union(manager.Query(Position, BarrierRadius)).ToList())
        {
            if (!target.IsDamageable || target is Barrier) continue;
            if (target is Character character && character.IsEthereal) continue;
            if (Hits.Contains(target)) continue;
            // A lightning barrier strikes by bolt.
            if ((Spell.Element & Elements.Lightning) != 0)
            {
                // A solid ball's bolt starts a radius above its centre, a ring's 1 above.
                Vector3 strikeFrom = Position + Vector3.UnitY * (IsSolid ? BarrierRadius : 1f);
                LightningBolts.StrikeAt(manager, Owner, this, strikeFrom, target, BoltRange, ContactDamage, Hits);
                continue;
            }
            target.Damage(ContactDamage, Owner, Position);
            Hits.Add(target);
        }
    }

    private void Chain(float dt)
    {
        if (chained || !step.Continues) return;
        chainTimer -= dt;
        if (chainTimer >= 0f) return;
        // Set before the checks below, so a ball tries to chain once only; a full scene or missing
        // ground ends the chain for good.
        chained = true;
        EntityManager? manager = Manager;
        // No further ball is raised once the scene holds too many entities.
        if (manager is null || manager.Entities.Count >= EntityManager.Capacity) return;
        if (ShieldChain.NextGround(manager, world, Position, ground + step.Next + Vector3.UnitY * .75f) is not { } next) return;
        ShieldChain.Clear(manager, next, 1.5f * BarrierRadius, Hits);
        // The new ball receives this ball's step and spends it in turn; its facing is this one's
        // turned by the step's turn.
        Raise(manager, world, Owner, next, Vector3.Transform(Facing, step.Turn), Scale, Spell, ContactDamage, Hits, step);
    }

    /// <summary>The sound a barrier of the <paramref name="spell" /> makes as it breaks, if any.</summary>
    public static string? BreakSound(Spell spell) => (spell.Ice > 0f) switch
    {
        true when spell.Earth > 0f => "spell_ice_earth_barrier_break",
        true => "spell_ice_barrier_break",
        false when spell.Earth > 0f => "spell_earth_barrier_break",
        false => null,
    };

    private void Break()
    {
        broken = true;
        // Leaving here lets a later ball of the chain take over ageing the shared memory.
        Hits.Leave(this);
        // Only a solid barrier blasts or sinks.
        if (!IsSolid) return;
        // An arcane or life barrier breaks with a blast.
        if ((Spell.Element & (Elements.Arcane | Elements.Life)) != 0)
        {
            if (Manager is { } manager && !world.IsDisposed)
            {
                foreach (string blastSound in SpellSounds.Blast(Spell)) manager.RaiseCue(this, new SoundCue(blastSound, SoundBank.Spells, Position, Vector3.UnitZ, null));
                Blasts.Full(manager, world, Owner, this, BlastRadius, Position, ContactDamage, this);
            }
            return;
        }
        if (BreakSound(Spell) is { } sound) Manager?.RaiseCue(this, new SoundCue(sound, SoundBank.Spells, Position, Vector3.UnitZ, null));
        // Only a solid barrier without arcane or life waits to sink; the others keep a zero sink
        // timer and are removable as soon as they break.
        sinkTimer = SinkTime;
    }

    /// <inheritdoc />
    protected internal override void OnAdded()
    {
        Hits.Join(this);
        // Joins before the solid check, so rings count for ageing too; no mesh is added while the
        // world is disposed or stepping, and none is then removed.
        if (!IsSolid || world.IsDisposed || world.IsStepping) return;
        (List<Vector3> positions, List<MeshTriangle> triangles) = Shapes.Ball(Position, BarrierRadius);
        mesh = world.AddStaticMesh(0, positions, triangles, isLevel: false);
        mesh.Owner = this;
    }

    /// <inheritdoc />
    protected internal override void OnRemoved()
    {
        Hits.Leave(this);
        if (mesh is not null && !world.IsDisposed && !world.IsStepping) world.RemoveStaticMesh(mesh);
        mesh = null;
    }

    /// <summary>A ring loses hit points by the share of its elements the hit opposes. A solid barrier has its effect put out by an opposing element; otherwise it takes the hit less its armour, which fire on ice passes by.</summary>
    public override DamageResult Damage(DamageEntry damage, Entity attacker, Vector3 attackPosition)
    {
        if (IsDead) return DamageResult.None;
        Elements element = damage.Element & ~Elements.Shield;
        if (!IsSolid)
        {
            // Loses the opposed share of five times the amount, truncated; a water and fire ring
            // hit by 20 that opposes one of its two elements loses 0.5 × 20 × 5 = 50.
            if (damage.Amount * damage.Magnitude > 0f) HitPoints -= (int)(OpposedShare(element) * damage.Amount * 5f);
            // No result flags are given, not even when the ring dies.
            return DamageResult.None;
        }
        float amount = damage.Amount;
        DamageResult result = DamageResult.None;
        if (amount > 0f)
        {
            // A hit that puts out the effect does no damage.
            if (PutsOut(element)) { effectTime = 0f; return DamageResult.None; }
            // Fire on an ice barrier skips the armour; otherwise armour 10 brings a hit of 30 down
            // to 20, and one of 8 to zero, which counts as absorbed.
            amount = Spell.Ice > 0f && (element & Elements.Fire) != 0 ? amount : MathF.Max(amount - Armour, 0f);
            result = amount == 0f ? DamageResult.Absorbed : DamageResult.Hit;
        }
        if (amount * damage.Magnitude > 0f) HitPoints -= amount;
        return result | (HitPoints <= 0f ? DamageResult.Killed : 0);
    }

    // Whether the hit's element puts out the barrier's effect.
    private bool PutsOut(Elements element)
    {
        Elements me = Spell.Element;
        return ((me & Elements.Cold) != 0 && (element & (Elements.Fire | Elements.Steam)) != 0)
            || ((me & Elements.Steam) != 0 && (element & Elements.Cold) != 0)
            || ((me & Elements.Water) != 0 && (element & Elements.Fire) != 0)
            || ((me & Elements.Fire) != 0 && (element & Elements.Water) != 0);
    }

    // The share of the spell's own elements, bar the shield, that the hit opposes.
    private float OpposedShare(Elements element)
    {
        // Only the first eleven single-bit elements are counted; a hit opposing one of a water and
        // fire spell's two gives 0.5, and no elements give 0.
        List<Elements> mine = [.. Enumerable.Range(0, ElementIndex.Count).Select(i => (Elements)(1 << i)).Where(e => e != Elements.Shield && (Spell.Element & e) != 0)];
        return mine.Count == 0 ? 0f : (float)mine.Count(e => ElementRelations.InclusiveOpposites(element, e)) / mine.Count;
    }

    private static (float Effect, float Ice) EffectTimes(Spell spell)
    {
        Elements element = spell.Element;
        // Stays zero unless the ice or earth rules set it, so a solid barrier of other elements
        // never strikes by touch.
        float effect = 0f;
        float ice = 0f;
        bool magical = (element & (Elements.Arcane | Elements.Life)) != 0;
        if ((element & Elements.Ice) != 0)
        {
            effect = spell.Ice;
            // A lightning ice cast runs on the lightning's time.
            bool nonMagical = (element & Geysers) != 0 && !magical;
            if (nonMagical && (element & Elements.Lightning) != 0) effect = spell.Lightning;
            ice = effect;
            // An ice cast without earth runs on its dominant element's time.
            if (nonMagical && (element & Elements.Earth) == 0)
            {
                Elements dominant = Dominant(spell);
                effect = dominant == Elements.Lightning ? effect : spell[dominant];
            }
        }
        // An earth cast with another non-magical element runs on five times its dominant element's time.
        if ((element & Elements.Earth) != 0 && (element & Volcanoes) != 0 && !magical)
        {
            Elements dominant = Dominant(spell);
            // The earth rule overrides any time the ice branch set; a dominant fire of 3 gives 15,
            // while a dominant lightning keeps the earlier time.
            effect = dominant == Elements.Lightning ? effect : spell[dominant] * 5f;
        }
        return (effect, ice);
    }

    // Lightning if present, otherwise the strongest of water, cold, fire and steam.
    private static Elements Dominant(Spell spell)
    {
        if ((spell.Element & Elements.Lightning) != 0) return Elements.Lightning;
        // Ties keep the earlier element, so water wins any tie.
        Elements max = Elements.Water;
        foreach (Elements element in new[] { Elements.Cold, Elements.Fire, Elements.Steam })
            if (spell[element] > spell[max]) max = element;
        return max;
    }
}
