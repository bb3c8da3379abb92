using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

using TelreLin.Gameplay.Animation;
using TelreLin.Gameplay.Buffs;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.Spells.Effects;

/// <summary>
/// Projectile — force and self throw a volley of missiles one by one, self
/// dropping them onto the caster from above; area sets off a ground blast at
/// the caster; weapon with Ice and a held item sweeps an ice blade when the
/// swing ends, and with Earth also sends a ground wave.
/// </summary>
public sealed class ProjectileEffect : SpellEffect
{
    /// <summary>Slack between a shield and the caster when checking force casts.</summary>
    public const float ShieldMargin = 0.1f;

    /// <summary>Horizontal distance of self's rain from the caster.</summary>
    public const float FallRadius = 6f;

    /// <summary>How far above the caster the missiles launch.</summary>
    public const float FallHeight = 10f, LastHeight = 8f;

    /// <summary>Interval used by area and weapon casts.</summary>
    public const float AreaInterval = 0.25f;

    static readonly IReadOnlyDictionary<Elements, string> AreaSounds = new Dictionary<Elements, string>
    {
        [Elements.Earth] = "spell_earth_area", [Elements.Water] = "spell_water_area", [Elements.Cold] = "spell_cold_area",
        [Elements.Fire] = "spell_fire_area", [Elements.Lightning] = "spell_lightning_area", [Elements.Arcane] = "spell_arcane_area",
        [Elements.Life] = "spell_life_area", [Elements.Ice] = "spell_ice_area", [Elements.Steam] = "spell_steam_area",
        [Elements.Poison] = "spell_steam_area",
    };

    int left, total;
    float charge, speed, splash, interval, timer;
    IceBladeStrike? blade;
    bool waveSent;

    /// <summary>Missiles still to go off.</summary>
    public int ShotsLeft => Math.Max(left, 0);

    protected override bool IsContinuous => false;

    protected override void Force(Character caster)
    {
        // Non-players always volley at half charge.
        charge = caster.IsPlayer ? caster.SpellPower : 0.5f;
        Volley(caster);
    }

    protected override void Self(Character caster)
    {
        charge = 0.5f;
        Volley(caster);
    }

    protected override void Area(Character caster)
    {
        interval = AreaInterval;
        // Only elements with an entry get a cue, its last argument being that element's count.
        foreach (Elements element in AreaSounds.Keys.Where(e => (int)Spell[e] > 0))
        {
            caster.RaiseCue(new SoundCue(AreaSounds[element], SoundBank.Spells, caster.Position, caster.Body.Facing, (int)Spell[element]));
        }

        if (caster.Manager is { } manager)
        {
            Blasts.Ground(manager, caster.World, caster, caster, ProjectileRules.AreaRadius(Spell),
                caster.Position, SpellDamage.For(Spell, SpellType.Projectile, CastType.Area));
        }
    }

    protected override void Weapon(Character caster)
    {
        FromStaff = false;
        interval = AreaInterval;
        if (Spell.Ice > 0 && caster.ItemIn(WandOrStaffHand.Primary) is not null)
        {
            // Earth is left out of the blade because the ground wave carries it, and the wave
            // leaves Ice out.
            var bladeSpell = Spell with { Earth = 0 };
            blade = new IceBladeStrike(SpellDamage.For(bladeSpell, SpellType.Projectile, CastType.Weapon),
                ProjectileRules.IceBladeLength(bladeSpell));
        }
    }

    void Volley(Character caster)
    {
        var volley = ProjectileRules.Force(Spell, caster.SpellPower);
        int count = volley.Count, total = volley.Count;
        float speed = volley.Speed, interval = volley.Interval;

        // Earth without Ice uses the earth sound; anything else uses the ice sound.
        string sound = (Spell.Element & Elements.Earth) is not 0 && (Spell.Element & Elements.Ice) is 0
            ? "spell_earth_force" : "spell_ice_force";
        caster.RaiseCue(new SoundCue(sound, SoundBank.Spells, caster.Position, caster.Body.Facing, caster.SpellPower * 3));

        left = count;
        this.total = total;
        this.speed = speed;
        this.interval = interval;
        splash = volley.RemainderBlastRadius;
        // Power is consumed here, after the rules and the cue volume above have read it.
        caster.SpellPower = 0f;
    }

    internal override bool Update(Character caster, float dt, out float turn)
    {
        turn = CastRules.TurnSpeed(SpellType.Projectile);
        if (!IsActive) return false;

        if (CastType is CastType.Force or CastType.Area or CastType.Self)
        {
            timer -= dt;

            // Loops to catch up when one frame spans several intervals; the interval guard keeps a
            // zero interval from looping forever.
            while (timer <= 0f && interval > 0)
            {
                timer += interval;
                left--;
                // A missile also fires when left reaches 0, so a count of 3 fires at 2, 1 and 0,
                // and the effect stops on that same tick.
                if (left >= 0 && CastType is not CastType.Area) Fire(caster);
                if (left < 0) break;
            }

            if (left <= 0)
            {
                Stop(caster);
                return false;
            }
        }

        return base.Update(caster, dt, out _);
    }

    void Fire(Character caster)
    {
        var from = caster.CastSource;
        if (CastType is CastType.Force)
        {
            // a shield between the caster and the cast point swallows the missile
            if (caster.Manager is { } shields
                && shields.Shields.Any(s => s.Blocks(caster.Position, from, ShieldMargin + 0.075f * Spell.Earth, out _)))
            {
                return;
            }
        }

        Vector3 direction = caster.Body.Facing;
        // Only the last missile has no spread and no speed jitter, and on Self it falls straight
        // down from LastHeight.
        if (left > 0)
        {
            if (CastType is CastType.Self)
            {
                float angle = (float)caster.NextRandom() * 2 * MathF.PI;
                // A random point on a circle of radius 6, FallHeight above the cast source, aimed
                // at the caster.
                from += new Vector3(6 * MathF.Cos(angle), FallHeight, 6 * MathF.Sin(angle));
                direction = Vector3.Normalize(caster.Position - from);
            }
            else
            {
                // Spread shrinks with charge: up to ±45° at charge 0, ±22.5° at 0.5, none at 1.
                direction = Vector3.Transform(caster.Body.Facing,
                    Matrix4x4.CreateRotationY(((float)caster.NextRandom() - .5f) * MathF.PI / 2 * (1 - charge)));
            }

            direction *= speed * ProjectileRules.OtherSpeedFactor((float)caster.NextRandom());
        }
        else
        {
            if (CastType is CastType.Self)
            {
                from.Y += LastHeight;
                direction = new Vector3(.001f, -1, 0);
            }

            direction *= speed;
        }

        SpellMissiles.Launch(caster, Spell, from, direction, splash, total);
    }

    internal override void AnimationEnded(Character caster)
    {
        if (CastType is not CastType.Weapon || !IsActive || caster.IsDead) return;

        Strike(caster);

        // Only one wave per effect, however often the swing animation ends.
        if ((Spell.Element & Elements.Earth) is not 0 && !waveSent)
        {
            waveSent = true;
            GroundWave.Launch(caster, caster.WeaponSource, caster.Body.Facing, 40, 15,
                SpellDamage.For(Spell with { Ice = 0 }, SpellType.Projectile, CastType.Weapon));
        }
    }

    protected override void End(Character caster)
    {
        Strike(caster);
    }

    void Strike(Character caster)
    {
        blade?.Strike(caster);
        // Cleared so AnimationEnded and End never strike with the same blade twice.
        blade = null;
    }

    /// <summary>
    /// An ice blade sweeping forward from the caster, damaging everything
    /// damageable that its segment touches.
    /// </summary>
    sealed record IceBladeStrike(IReadOnlyList<DamageEntry> Damage, float Length)
    {
        public void Strike(Character caster)
        {
            if (caster.Manager is not { } manager) return;

            var segment = new Segment(caster.Position, caster.Body.Facing * Length);
            // A query around the segment's midpoint with radius Length / 2 covers the whole blade.
            foreach (var e in manager.Query(segment.At(.5f), Length / 2))
            {
                if (!ReferenceEquals(e, caster) && e.IsDamageable && e.SegmentIntersect(segment, 1f, out var at))
                {
                    e.Damage(Damage, caster, at);
                }
            }
        }
    }
}

public sealed record SelfShieldHitCue(Character Owner, SelfShield Shield, System.Numerics.Vector3 At) : AnimationCue;

/// <summary>
/// Shield cast on self: a bubble that decays over time and deflects hits, or
/// an Earth or Ice armour that absorbs damage until its hit points are spent
/// and slows the wearer while worn.
/// </summary>
public sealed class SelfShield : ISelfShield
{
    /// <summary>The bubble's hit points.</summary>
    public const float BubbleHitPoints = 500;

    /// <summary>The bubble alone decays, 100 per second; the armours leak nothing.</summary>
    public const float BubbleDecayPerSecond = 100;

    /// <summary>Hit points of the earth and ice armours.</summary>
    public const float EarthArmourHitPoints = 1500, IceArmourHitPoints = 900;

    public const float ArmourMass = 1001;

    /// <summary>Knockback magnitude the bubble gives Earth and Ice hits.</summary>
    public const float BubbleKnockbackMagnitude = 0.6980619f;

    readonly Spell spell;

    /// <summary>Seconds since the shield last lost hit points.</summary>
    public float TimeSinceDamage { get; private set; } = float.PositiveInfinity;

    public SelfShield(Spell spell)
    {
        this.spell = spell;
        IsArmour = spell.Earth > 0 || spell.Ice > 0;
        // Earth takes precedence: a spell with both Earth and Ice gets 1500 hit points.
        HitPoints = !IsArmour ? BubbleHitPoints
            : spell.Earth > 0 ? EarthArmourHitPoints : IceArmourHitPoints;
        MaxHitPoints = HitPoints;
    }

    /// <summary>Earth or Ice in the spell makes an armour rather than a bubble.</summary>
    public bool IsArmour { get; }
    public Spell Spell => spell;
    public float HitPoints { get; private set; }
    public float MaxHitPoints { get; }
    public bool IsActive => HitPoints > 0;

    /// <summary>Only armour is solid.</summary>
    public bool IsSolid => IsArmour;
    public bool IsBubble => !IsArmour && IsActive;

    public DamageResult Absorb(Character owner, ref DamageEntry damage, Entity? attacker, System.Numerics.Vector3 attackPosition)
    {
        // True for Earth hits as well as Ice hits.
        bool ice = (damage.Element & (Elements.Earth | Elements.Ice)) != 0;

        if (damage.Attack.HasFlag(AttackProperties.Damage) && damage.Amount * damage.Magnitude > 0)
        {
            owner.RaiseCue(new SelfShieldHitCue(owner, this, attackPosition));
        }

        if (!IsArmour)
        {
            if (damage.Attack.HasFlag(AttackProperties.Damage) || damage.Attack.HasFlag(AttackProperties.Status))
            {
                // Negative amounts leave the bubble's hit points untouched, though the hit is
                // still rewritten below.
                if (damage.Amount * damage.Magnitude >= 0)
                {
                    Take(damage.Amount * damage.Magnitude);
                }
                // Other hits lose all their effect; Earth and Ice hits become a fixed knockback.
                damage = damage with
                {
                    Attack = !ice ? AttackProperties.None : AttackProperties.Knockback,
                    Magnitude = ice ? BubbleKnockbackMagnitude : damage.Magnitude,
                };
            }

            return DamageResult.Deflected;
        }

        if (damage.Attack.HasFlag(AttackProperties.Damage))
        {
            if (ice)
            {
                // Earth-only armour cuts 10, any Ice cuts 70, then scales by spell counts: 100
                // against Earth 1 gives 90 × 0.85 = 76.5.
                int deduction = spell.Earth > 0 && spell.Ice <= 0 ? 10 : 70;
                damage = damage with { Amount = (damage.Amount - deduction) * (1 - (.05f * spell.Ice + .15f * spell.Earth)) };
            }

            // Taken before Take lowers the hit points: an 80 hit on 50 hit points passes 30
            // through, at magnitude 1.
            float overflow = damage.Amount * damage.Magnitude - HitPoints;
            if (damage.Amount * damage.Magnitude >= 0)
            {
                Take(damage.Amount * damage.Magnitude);
            }

            if (overflow > 0)
            {
                damage = damage with { Amount = overflow };
                return DamageResult.Hit;
            }

            damage = damage with { Amount = 0, Attack = AttackProperties.None };
            return DamageResult.Deflected;
        }

        if ((damage.Attack & AttackProperties.Knockback) != 0)
        {
            // Armour cancels knockback that deals no damage.
            damage = damage with { Amount = 0, Magnitude = 0 };
        }

        return DamageResult.None;
    }

    /// <summary>
    /// Takes damage over time from terrain or atmosphere and returns the amount.
    /// A bubble takes any non-negative amount, or any amount of the Shield
    /// element; armour ignores healing and takes Fire scaled up by its Ice.
    /// </summary>
    public float AbsorbOverTime(float amount, Elements element)
    {
        if (!IsArmour)
        {
            if (amount >= 0 || (element & Elements.Shield) is not 0)
            {
                Take(amount);
            }

            return amount;
        }

        if (amount < 0)
        {
            // Armour neither heals nor passes healing through.
            return 0;
        }

        if ((element & Elements.Fire) is not 0)
        {
            // Ice 2 triples fire damage.
            amount *= 1 + spell.Ice;
        }

        Take(amount);
        return amount;
    }

    void Take(float amount)
    {
        HitPoints -= amount;

        // Only real losses reset the timer; zero and healing do not.
        if (amount > 0)
        {
            TimeSinceDamage = 0;
        }
    }

    /// <summary>
    /// Caps hit points at the maximum, slows an armour's wearer or decays a
    /// bubble, and removes the shield from its owner once depleted.
    /// </summary>
    public void Update(Character owner, float dt)
    {
        TimeSinceDamage += dt;

        // Healing the bubble can push hit points above the maximum; this brings them back down.
        HitPoints = MathF.Min(HitPoints, MaxHitPoints);

        if (IsArmour)
        {
            // Reapplied every update: Earth 2 gives 0.9 − 0.15 = 0.75.
            owner.Body.SpeedMultiplier = .9f - (spell.Earth * .075f + spell.Ice * .025f);
        }
        else
        {
            HitPoints -= dt * BubbleDecayPerSecond;
        }

        // Compared by reference so a depleted shield that was already replaced never removes its
        // successor.
        if (HitPoints <= 0 && ReferenceEquals(owner.SelfShield, this))
        {
            owner.RemoveSelfShield();
        }
    }
}
