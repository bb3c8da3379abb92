using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Navigation;
using TelreLin.Physics;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// Summon elemental — an egg lands three metres ahead; the element that hatches it
/// decides the elemental (ElementalEgg below).
/// </summary>
public sealed class SummonElemental() : Magick(MagickType.SElemental, "cast_magick_direct")
{
    public const float Ahead = 3f;
    public const string Cry = "magick_summon_elemental";
    public const string Effect = "magick_summonelemental";

    public override bool Execute(Character caster)
    {
        // With no manager or at the entity cap, the cast is spent with no egg.
        if (caster.Manager is not { } manager || manager.Entities.Count >= EntityManager.Capacity) return true;

        Vector3 feet = Summoning.Floor(caster.World,
            manager.Walkable(caster.Position + caster.Body.Facing * Ahead), 1f, 10f);
        // This seed drives the egg's own random draw for proximity hatching.
        int seed = (int)(caster.NextRandom() * int.MaxValue);
        manager.Add(new ElementalEgg(caster.World, feet, caster.Body.Facing, caster, seed));

        // The egg landing.
        manager.RaiseCue(caster, new WorldEffectCue(Effect, feet, caster.Body.Facing));
        Sound(caster, Cry);
        return true;
    }
}

/// <summary>
/// The elemental egg: the hatching element that struck it hardest decides what hatches;
/// a player standing near it may hatch a random one. When removed it births the
/// matching elemental.
/// </summary>
public sealed class ElementalEgg(PhysicsWorld world, Vector3 ground, Vector3 facing,
    Character? summoner = null, int seed = 0) : Entity
{
    public const float EggRadius = 1f;

    /// <summary>The elements that can hatch the egg.</summary>
    public const Elements Hatching = Elements.Water | Elements.Cold | Elements.Fire | Elements.Lightning
        | Elements.Arcane | Elements.Life | Elements.Steam | Elements.Poison;

    private readonly Random _random = new(seed);
    private float _proximityTimer;

    /// <summary>The elements a nearby player may hatch, drawn at random.</summary>
    public static readonly IReadOnlyList<Elements> ProximityHatches =
    [
        Elements.Arcane, Elements.Cold, Elements.Poison, Elements.Fire,
        Elements.Life, Elements.Water, Elements.Steam, Elements.Lightning,
    ];

    private readonly PhysicsWorld _world = world;
    private readonly Vector3 _ground = ground;
    private readonly Dictionary<Elements, float> _struck = [];
    private Elements _hatch = Elements.None;
    private EntityManager? _level;

    public Character? Summoner { get; } = summoner;
    public Vector3 Facing { get; } = facing;

    /// <summary>What will hatch it.</summary>
    public Elements Hatch => _hatch;

    /// <summary>Radius within which a player may hatch the egg; zero disables it.</summary>
    public float Proximity { get; set; }

    /// <summary>
    /// The centre sits one egg radius above the ground.
    /// </summary>
    public override Vector3 Position => _ground + Vector3.UnitY * Radius;
    public override float Radius => EggRadius;
    public override bool IsDamageable => true;
    /// <summary>
    /// Any chosen hatch element kills the egg, and removal then runs the birth.
    /// </summary>
    public override bool IsDead => _hatch != Elements.None;
    public override bool IsRemovable => IsDead;

    public override DamageResult Damage(DamageEntry damage, Entity? attacker, Vector3 attackPosition)
    {
        // Damage with no hatching element leaves the egg untouched.
        if ((damage.Element & Hatching) == Elements.None) return DamageResult.None;
        // Each of the 11 single bits is tested. Every hatching bit in the entry records amount
        // times magnitude, overwriting any earlier value for that element. For example, Fire 400
        // at magnitude 1 gives 400.
        foreach (Elements element in Enumerable.Range(0, ElementIndex.Count).Select(i => (Elements)(1 << i))
            .Where(e => (damage.Element & e) != 0 && (Hatching & e) != 0))
            _struck[element] = damage.Amount * damage.Magnitude;

        return DamageResult.Hit;
    }

    public void Kill()
    {
        // Shield is outside Hatching, so an egg killed this way births nothing on removal.
        if (_hatch == Elements.None) _hatch = Elements.Shield;
    }

    protected internal override void OnAdded() => _level = Manager;

    public override void Update(float dt)
    {
        if (_hatch == Elements.Shield) return;
        // The element dealt the most of is what the egg decides to be.
        _hatch = Elements.None;
        // With no strikes the hatch stays None. On a tie, the element found first in the
        // dictionary wins, because the comparison is strict.
        float most = float.MinValue;
        foreach ((Elements element, float dealt) in _struck)
            if (dealt > most) (_hatch, most) = (element, dealt);

        _proximityTimer += dt;
        // A zero Proximity turns the player check off. Otherwise the check runs at most once per
        // elapsed second.
        if (Proximity <= 0f || _proximityTimer <= 1f || Manager is not { } level) return;
        _proximityTimer -= 1f;

        bool player = level.Query(Position, Proximity, false, false)
            .OfType<Character>().Any(c => c.IsPlayer && Vector3.DistanceSquared(c.Position, Position) <= Proximity * Proximity);
        // A nearby player overrides the strongest strike, but only for this frame's result.
        if (player) _hatch = ProximityHatches[_random.Next(ProximityHatches.Count)];
    }

    protected internal override void OnRemoved()
    {
        // Nothing is born unless the hatch is a hatching element and the world can take a new
        // body.
        if (_level is not { } level
            || (_hatch & Hatching) == Elements.None || _world.IsDisposed || _world.IsStepping) return;

        // The hatched element names the creature: elemental_<element>, lowercase.
        Character? creature = Summoning.Call(level, _world, Summoner,
            "data/characters/elemental_" + _hatch.ToString().ToLowerInvariant(), _ground, Facing);
        if (creature is null) return;
        creature.SpawnAnimation = "special0"; // the hatching
        creature.ChangeState(CharacterStates.Ressurection);
    }
}
