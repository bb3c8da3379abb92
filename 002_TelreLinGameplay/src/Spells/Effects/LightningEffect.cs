/*
 * Casts lightning as a stream of bolts. Begin sets the range, pattern, bolt count and damage from
 * the spell. Each Update then counts a timer down and fires one bolt per interval until none are
 * left, and the next Update stops the effect. Self fires no bolts: it damages the caster at once
 * and only spends its single count in Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

using TelreLin.Gameplay.Buffs;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
/// Lightning — bolts fired at a fixed rate from the staff or cast point. Force
/// and weapon bolts fly along the caster's facing, area bolts go all around.
/// A wet caster without the WetLightning ability sends short bolts all around
/// instead. Self shocks the caster once.
/// </summary>
public sealed class LightningEffect : SpellEffect
{
    int left;
    float interval, timer, range;
    bool allAround;

    /// <summary>Bolts still to fly.</summary>
    public int BoltsLeft => left;

    protected override void Force(Character caster)
    {
        FromStaff = false;
        Begin(caster, CastType.Force);
        PlaySounds(caster, SpellType.Lightning, CastType.Force, playOut: true);
    }

    protected override void Weapon(Character caster)
    {
        FromStaff = false;
        Begin(caster, CastType.Weapon);
    }

    protected override void Area(Character caster)
    {
        FromStaff = false;
        Begin(caster, CastType.Area);
        PlaySounds(caster, SpellType.Lightning, CastType.Area, playOut: true);
    }

    protected override void Self(Character caster)
    {
        left = 1;
        caster.Damage(SpellDamage.For(Spell, SpellType.Lightning, CastType.Self), caster, caster.Position);
    }

    void Begin(Character caster, CastType cast)
    {
        // The last argument is true when the caster is wet and lacks WetLightning.
        var strike = LightningRules.For(Spell, cast, caster.Statuses.Has(StatusEffects.Wet) && !caster.HasPassiveAbility(Items.PassiveAbility.WetLightning));
        range = caster.Modify(Modified.SpellRange, strike.Range);
        allAround = strike.Pattern == LightningPattern.Circle;
        left = strike.BoltsPerSecond;
        // The bolts last about one second: with 4 bolts per second, left is 4 and bolts come 0.25
        // s apart.
        interval = 1f / strike.BoltsPerSecond;

        // Weapon casts use force damage, and every entry's magnitude is scaled by the strike's
        // factor.
        damage = SpellDamage.For(Spell, SpellType.Lightning, cast == CastType.Weapon ? CastType.Force : cast)
            .Select(d =>
            {
                d = d with { Magnitude = d.Magnitude * strike.MagnitudeScale };
                return d;
            })
            .ToList();
    }

    readonly HashSet<Entity> hitList = new(ReferenceEqualityComparer.Instance);
    IReadOnlyList<DamageEntry> damage = [];

    internal override bool Update(Character caster, float dt, out float turn)
    {
        turn = CastRules.TurnSpeed(SpellType.Lightning);
        if (!IsActive) return false;

        timer -= dt;
        // The timer starts at zero, so the first bolt fires on the first update.
        if (timer <= 0f && left > 0)
        {
            // self's single shock already landed in Self
            if (CastType != CastType.Self) Bolt(caster);
            else left--;
        }
        else if (left <= 0)
        {
            Stop(caster);
            return false;
        }

        return base.Update(caster, dt, out _);
    }

    void Bolt(Character caster)
    {
        // Each bolt starts a fresh hit list holding only the caster.
        hitList.Clear();
        hitList.Add(caster);
        timer = interval;
        left--;

        var direction = caster.Body.Facing;
        Vector3 from;
        // This is checked for every bolt, so a caster who becomes wet mid-cast gets a range of 2
        // and the all-round pattern for the rest of the cast.
        if (caster.Statuses.Has(StatusEffects.Wet) && !caster.HasPassiveAbility(Items.PassiveAbility.WetLightning))
        {
            const float SoakedRange = 2f;
            range = SoakedRange;
            allAround = true;
        }
        if (allAround)
        {
            // Turns the facing by 45° per remaining bolt: left 7 gives 315° and left 6 gives 270°.
            direction = Vector3.Transform(direction, Matrix4x4.CreateRotationY(left % 8 * MathF.PI / 4));
            from = caster.CastSource;
        }
        else
        {
            from = CastType == CastType.Weapon ? caster.WeaponSource : caster.CastSource;
        }

        LightningBolts.Strike(caster, from, direction, range, damage, Spell, hitList);
    }
}
