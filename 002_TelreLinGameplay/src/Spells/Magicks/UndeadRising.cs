/*
 * Keeps a bodiless marker alive for 8.1 seconds. The marker births a zombie near its spot every
 * two seconds through Summoning.Call and sends it to attack. OnAdded starts the ground effect and
 * records the manager, and OnRemoved uses that manager to end the effect. End cuts the life to
 * zero.
 */
using System.Numerics;
using TelreLin.Gameplay.AI;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Navigation;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// The boiling ground of the undead summon: it has no body — a zombie is born every two
/// seconds up to a metre and a half from the spot, facing a random way, and sent to attack.
/// </summary>
public sealed class UndeadRising : Entity, IMagickEffect
{
    public const float Lifetime = 8.1f;
    public const float Interval = 2f;
    public const float Spread = 3f;
    public const string Asset = "data/characters/zombie";
    public const string GroundEffect = "magick_summonundead_ground";

    private readonly Character _caster;
    private readonly Vector3 _spot;
    private float _ttl = Lifetime;
    /// <summary>
    /// Starts at zero, so the first update spawns at once. With the 8.1 s life, spawns fall near 0,
    /// 2, 4, 6 and 8 seconds.
    /// </summary>
    private float _spawnTimer;
    private EntityManager? _level;

    internal UndeadRising(Character caster, Vector3 spot)
    {
        _caster = caster;
        _spot = spot;
    }

    /// <summary>The caster, whose magick this is.</summary>
    public Character Owner => _caster;

    public override Vector3 Position => _spot;
    public override float Radius => Spread;
    public override bool IsDead => _ttl <= 0f;
    public override bool IsRemovable => IsDead;

    protected internal override void OnAdded()
    {
        _level = Manager;
        _level?.RaiseCue(this, new ItemEffectCue(GroundEffect, _spot, Vector3.UnitX, false, this));
    }

    protected internal override void OnRemoved()
        => _level?.RaiseCue(this, new ItemEffectEndCue(this));

    public void End() => _ttl = 0f;

    public override void Update(float dt)
    {
        _ttl -= dt;
        _spawnTimer -= dt;
        if (IsDead || _spawnTimer > 0f || Manager is not { } manager) return;
        // The timer is advanced before the spawn is tried, so a failed Call waits for the next
        // interval instead of retrying every frame.
        _spawnTimer += Interval;

        // Each component lies in [-0.5, 0.5); scaled by Spread, that is at most 1.5 m each way
        // along X and Z.
        Vector3 offset = new((float)_caster.NextRandom() - 0.5f, 0f, (float)_caster.NextRandom() - 0.5f);
        // The ground is searched from the point itself straight down ten metres; if nothing is
        // hit, the point is used.
        Vector3 feet = Summoning.Floor(_caster.World,
            manager.Walkable(_spot + offset * Spread), 0f, 10f);

        // A random facing.
        float turn = (float)_caster.NextRandom() * MathF.PI * 2f;
        // A turn of zero faces -Z.
        var facing = new Vector3(MathF.Sin(turn), 0f, -MathF.Cos(turn));

        Character? zombie = Summoning.Call(manager, _caster.World, _caster, Asset, feet, facing);
        if (zombie is null) return;

        zombie.ForceAnimation("spawn");
        zombie.Mind?.SetOrder(Order.Attack, ReactTo.Attack | ReactTo.Proximity, Order.Attack, 0, 0, 0, null);
        if (zombie.Mind is { } brain) brain.AlertRadius = 12f;
    }
}
