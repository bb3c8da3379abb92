using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Navigation;

namespace TelreLin.Gameplay.Spells.Magicks;

/// <summary>
/// Summon phoenix — it dives to a random spot near the caster and, about two seconds
/// later, bursts into fire there and revives fallen players. Indoors it does not come;
/// only one dive at a time.
/// </summary>
public sealed class SummonPhoenix() : Magick(MagickType.SPhoenix, "cast_magick_direct")
{
    public const string Cry = "magick_summon_phoenix";
    public const string IndoorsSound = "magick_summon_phoenix_indoors";

    public override bool Execute(Character caster)
    {
        // With no manager the cast is spent with no effect.
        if (caster.Manager is not { } manager) return true;
        // Indoors the cast is spent on the indoors sound alone.
        if (manager.Indoors)
        {
            Sound(caster, IndoorsSound);
            return true;
        }
        // Only one living descent may exist at a time. Extra casts, and casts at the entity cap,
        // are spent with nothing.
        if (manager.Entities.Count >= EntityManager.Capacity
            || manager.Entities.OfType<PhoenixDescent>().Any(p => !p.IsDead)) return true;

        // Up to two metres each way from the caster, on the ground below.
        var offset = new Vector3((float)caster.NextRandom() - 0.5f, 0f, (float)caster.NextRandom() - 0.5f) * 4f;
        // The ground search runs from 1 m above the walkable point down to 2 m below it.
        Vector3 feet = Summoning.Floor(caster.World, manager.Walkable(caster.Position + offset), 1f, 3f);
        manager.Add(new PhoenixDescent(caster, feet));
        Sound(caster, Cry);
        return true;
    }
}

/// <summary>
/// One phoenix's dive: 2.083 s aloft, then a burst of fire within six metres of where it
/// lands, followed by the revival of the fallen players.
/// </summary>
public sealed class PhoenixDescent : Entity, IMagickEffect
{
    public const float Descent = 2.083f;
    public const float BlastRadius = 6f;
    public const string BlastEffect = "magick_phoenix_blast";
    public const string BlastSound = "spell_fire_area";

    private readonly Character _caster;
    private readonly Vector3 _spot;
    private float _timer = Descent;
    private bool _done;

    internal PhoenixDescent(Character caster, Vector3 spot)
    {
        _caster = caster;
        _spot = spot;
    }

    /// <summary>Fire damage, burning and knockdown.</summary>
    public static readonly IReadOnlyList<DamageEntry> Burst =
    [
        new(AttackProperties.Damage, Elements.Fire, 400f, 1f),
        new(AttackProperties.Status, Elements.Fire, 200f, 5f),
        new(AttackProperties.Knockdown, Elements.Fire, 400f, 2f),
    ];

    /// <summary>The caster, whose magick this is.</summary>
    public Character Owner => _caster;

    public override Vector3 Position => _spot;
    public override float Radius => BlastRadius;
    public override bool IsDead => _done;
    public override bool IsRemovable => _done;

    public void End() => _done = true;

    public override void Update(float dt)
    {
        _timer -= dt;
        // _done makes the burst fire once. End before the timer runs out cancels the burst and the
        // revival.
        if (_done || _timer > 0f || Manager is not { } manager) return;
        _done = true;

        // Hits are measured from half a metre above the landing spot.
        var point = _spot + Vector3.UnitY * 0.5f;
        foreach (Entity victim in manager.Query(point, BlastRadius, false, false))
            if (victim.IsDamageable) victim.Damage(Burst, _caster, point);

        manager.RaiseCue(this, new CameraShakeCue(point, 1f, 1f));
        manager.RaiseCue(this, new WorldEffectCue(BlastEffect, point, Vector3.UnitX));
        manager.RaiseCue(this, new SoundCue(BlastSound, SoundBank.Spells, Position: point, Facing: Vector3.UnitX));

        Rebirth(manager);
    }

    /// <summary>
    /// Every player that may rise is revived a metre from the landing spot, each at its
    /// own quarter turn round it.
    /// </summary>
    private void Rebirth(EntityManager manager)
    {
        if (manager.Session is not { } session) return;
        foreach (Player body in session.Players)
        {
            // Each revival needs room for two entities under the 512 cap. Players that cannot
            // rise, or that arrive with no room left, are skipped.
            if (!Revive.CanRise(body) || manager.Entities.Count + 2 > EntityManager.Capacity) continue;

            // Id 0 rises a metre toward -Z, and each next Id a quarter turn further round. Ids
            // four apart share a spot.
            Matrix4x4 rotation = Matrix4x4.CreateRotationY(body.Id * MathF.PI * 2f * 0.25f);
            Vector3 at = Summoning.Floor(_caster.World, manager.Walkable(
                _spot + Vector3.TransformNormal(-Vector3.UnitZ, rotation)), 1f, 3f);
            manager.Add(new ReviveEffect(body, _caster.World, at, 1f));
        }
    }
}
