using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
/// An arcane or life beam: held from the caster's cast point along his facing while the button
/// is down (force), a burst all around him (area), a jolt through himself (self), or a short
/// sweep off the weapon (weapon). The force beam itself is a <see cref="Beam"/> in the level.
/// </summary>
public sealed class BeamEffect : SpellEffect
{
    /// <summary>The longest a force beam is held, as long as a spray's hold.</summary>
    public const float HoldTime = 4f;

    /// <summary>How far a weapon sweep reaches.</summary>
    public const float WeaponReach = 6f;

    /// <summary>The half-angle of a weapon sweep: a quarter turn to either side.</summary>
    public const float WeaponSpread = MathF.PI / 2;

    private bool once;

    /// <summary>The beam being held, while there is one.</summary>
    public Beam? Beam { get; private set; }

    protected override void Force(Character caster)
    {
        FromStaff = false;
        once = false;
        MaxTime = HoldTime;
        // With no level, a disposed world or a full level there is no beam, and the first update
        // stops the effect.
        Beam = Beam.Fire(caster, Spell, SpellDamage.For(Spell, SpellType.Beam, CastType.Force));
        PlaySounds(caster, SpellType.Beam, CastType.Force);
    }

    protected override void Area(Character caster)
    {
        once = true;
        PlaySounds(caster, SpellType.Beam, CastType.Area, playOut: true);
        // The burst spreads as far as a spray's of the same strength.
        if (caster.Manager is { } manager)
            Blasts.Full(manager, caster.World, caster, caster, SprayRules.AreaRadius(Spell), caster.Position,
                SpellDamage.For(Spell, SpellType.Beam, CastType.Area), null);
    }

    protected override void Self(Character caster)
    {
        once = true;
        PlaySounds(caster, SpellType.Beam, CastType.Self, playOut: true);
        caster.Damage(SpellDamage.For(Spell, SpellType.Beam, CastType.Self), caster, caster.Position);
    }

    protected override void Weapon(Character caster)
    {
        once = true;
        PlaySounds(caster, SpellType.Beam, CastType.Weapon, playOut: true);
        if (caster.Manager is { } manager)
            Blasts.Arc(manager, caster, caster, caster.WeaponSource, caster.Body.Facing, WeaponReach, WeaponSpread,
                SpellDamage.For(Spell, SpellType.Beam, CastType.Weapon));
    }

    internal override bool Update(Character caster, float dt, out float turn)
    {
        turn = CastRules.TurnSpeed(SpellType.Beam);
        if (!IsActive) return false;

        // Area, self and weapon casts strike once, when cast; a force beam ends when it is gone
        // or its hold has run out.
        if (once || Beam is not { IsDead: false } beam || MaxTime <= 0f)
        {
            Stop(caster);
            return false;
        }

        // The beam follows the caster's hands and facing.
        beam.Aim(caster.CastSource, caster.Body.Facing);

        // The base turn speed is discarded so the beam's own, slow, turn stands.
        return base.Update(caster, dt, out _);
    }

    protected override void End(Character caster)
    {
        Beam?.Kill();
        Beam = null;
    }
}
