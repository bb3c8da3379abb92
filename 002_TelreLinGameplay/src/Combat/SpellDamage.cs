using TelreLin.Gameplay.Spells;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace TelreLin.Gameplay.Combat;

/// <summary>
/// The damage a spell does.
/// </summary>
public static class SpellDamage
{
    /// <summary>Earth: damage.</summary>
    public const float Earth = 150f;
    /// <summary>IceEarth: damage.</summary>
    public const float IceEarth = 275f;
    /// <summary>Lightning: damage.</summary>
    public const float Lightning = 250f;
    /// <summary>Life: healing. Negative; a positive magnitude heals.</summary>
    public const float Life = -180f;
    /// <summary>Arcane: damage.</summary>
    public const float Arcane = 225f;

    /// <summary>Fire: damage.</summary>
    public const float Fire = 60f;
    /// <summary>Cold: damage.</summary>
    public const float Cold = 25f;
    /// <summary>Steam: damage.</summary>
    public const float Steam = 280f;
    /// <summary>Water: the push of one strength.</summary>
    public const float WaterStrength = 70f;

    /// <summary>The shield's lightning damage.</summary>
    public const float BarrierLightning = 130f;

    /// <summary>The shield's ice damage.</summary>
    public const float BarrierIce = 275f;

    /// <summary>The shield's life healing.</summary>
    public const float BarrierLife = -600f;

    /// <summary>The shield's arcane damage.</summary>
    public const float BarrierArcane = Arcane;

    /// <summary>The fire damage of a self cast.</summary>
    public const float SelfFire = 60f;

    /// <summary>The steam damage of a self cast.</summary>
    public const float SelfSteam = 80f;

    /// <summary>The lightning damage of a self cast.</summary>
    public const float SelfLightning = 80f;

    /// <summary>The arcane damage of a self cast.</summary>
    public const float SelfArcane = 200f;

    /// <summary>The push of one strength of an <b>Arcane</b> element.</summary>
    public const float ArcanePush = 120f;

    /// <summary>The shield's push of one strength of a <b>Water</b> element.</summary>
    public const float ShieldWaterPush = 75f;

    /// <summary>The shield's knockback.</summary>
    public const float ShieldKnockback = 500f;
    /// <summary>The magnitude of that knockback.</summary>
    public const float ShieldKnockbackMagnitude = 2f;

    /// <summary>The burn dps of a status.</summary>
    public const float StatusBurn = 60f;
    /// <summary>The poison dps of a status.</summary>
    public const float StatusPoison = 50f;
    /// <summary>The healing of a life status. Negative.</summary>
    public const float StatusLife = -80f;

    private const Elements StatusMixers = Elements.Water | Elements.Cold | Elements.Fire | Elements.Steam | Elements.Poison;

    /// <summary>
    /// The damage entries of a spell of the given type and cast.
    /// </summary>
    public static IReadOnlyList<DamageEntry> For(Spell spell, SpellType type, CastType cast)
    {
        // Magicks are rejected before any magnitude is read.
        if (spell.Magick != default)
        {
            throw new ArgumentException("a magick has no spell damage", nameof(spell));
        }

        // Negative magnitudes are clamped to zero once here, so every helper can treat a value
        // above 0 as "element present".
        Magnitudes m = new(spell);
        // Five is only the starting capacity; the list grows as entries are added.
        List<DamageEntry> entries = new(5);
        switch (type)
        {
            case SpellType.Spray:
                Spray(in m, cast, entries);
                break;
            case SpellType.Projectile:
                Projectile(in m, cast, entries);
                break;
            case SpellType.Shield:
                Shield(in m, entries);
                break;
            case SpellType.Beam:
                Beam(in m, cast, entries);
                break;
            case SpellType.Lightning:
                LightningStrike(in m, entries);
                break;
            default:
                // An unknown type throws instead of returning an empty list.
                throw new ArgumentOutOfRangeException(nameof(type), type, "this spell type has no damage");
        }

        return entries;
    }

    // ---------------------------------------------------------------------
    // The building blocks, stated once because several spell calls use them.
    // ---------------------------------------------------------------------

    /// <summary>
    /// The <c>Strength * sqrt(Magnitude)</c> a damage takes.
    /// </summary>
    private static float Scale(float strength, float magnitude) => strength * MathF.Sqrt(magnitude);

    /// <summary>
    /// The magnitude, capped at 1.
    /// </summary>
    private static float Min1(float magnitude) => MathF.Min(1f, magnitude);

    /// <summary>
    /// The mixed status of the Water, Cold, Fire, Steam and Poison elements.
    /// </summary>
    private static void StatusMix(in Magnitudes m, List<DamageEntry> entries, bool waterHurts = false, bool steamWets = false)
    {
        // This returns unless Water, Cold, Fire, Steam or Poison is present. Life alone is handled
        // by LifeStatus.
        if ((m.Element & (Elements.Water | Elements.Cold | Elements.Fire | Elements.Life | Elements.Steam | Elements.Poison)) == 0 || (m.Element & StatusMixers) == 0)
        {
            return;
        }

        // Damage is added only for callers that pass waterHurts and only when there is Water
        // magnitude.
        AttackProperties properties = waterHurts && m.W > 0f ? AttackProperties.Damage | AttackProperties.Status : AttackProperties.Status;
        Elements statusElements = (Elements)((int)m.Element & 1614 | (steamWets && m.T > 0f ? (int)Elements.Water : 0));
        // Poison and fire each count at most magnitude 1: P = 2 and F = 0.5 give 50 + 30 = 80. The
        // entry's magnitude is also capped at 1.
        entries.Add(new DamageEntry(properties, statusElements, StatusPoison * Min1(m.P) + StatusBurn * Min1(m.F), Min1(m.W + m.F + m.C + m.P + m.T)));
    }

    private static void LifeStatus(in Magnitudes m, CastType cast, List<DamageEntry> entries)
    {
        if (!(m.L > 0f))
        {
            return;
        }

        // StatusLife is negative
        entries.Add(new DamageEntry(AttackProperties.Status, Elements.Life, Scale(StatusLife, m.L), cast == CastType.Self ? m.L : 1f));
    }

    /// <summary>
    /// The burn status of a projectile and a shield, by their Fire magnitude.
    /// </summary>
    private static DamageEntry BurnStatus(in Magnitudes m) => new(AttackProperties.Status, (Elements)((int)m.Element & 1646 | (m.T > 0f ? (int)Elements.Water : 0)), Scale(StatusBurn, m.F), Min1(m.W + m.F + m.C + 0.5f * m.T));

    /// <summary>
    /// The Water push, and for an Area and a Weapon cast also the Earth and Arcane push.
    /// </summary>
    private static DamageEntry PushEntry(in Magnitudes m, CastType cast)
    {
        // Arcane sets Pushed for every cast, but its push amount is added only for Area and
        // Weapon.
        AttackProperties properties = (m.Element & (Elements.Water | Elements.Arcane)) != 0 ? AttackProperties.Pushed : AttackProperties.None;
        Elements pushElement = m.Element & Elements.Water;
        // Truncation drops the fraction: W = 0.33 gives 23, and W = 1.5 gives 105.
        float amount = MathF.Truncate(WaterStrength * m.W);
        float strength = m.W;
        if (cast is CastType.Area or CastType.Weapon)
        {
            pushElement |= m.Element & (Elements.Earth | Elements.Arcane);
            amount += MathF.Truncate(ArcanePush * m.A);
            strength += m.E + m.A;
            // Knockdown needs Earth magnitude as well as an Area or Weapon cast.
            properties |= m.E > 0f ? AttackProperties.Knockdown : AttackProperties.None;
        }

        return new DamageEntry(properties, pushElement, amount, strength);
    }

    /// <summary>
    /// The damage of a spray. A magick cast has none.
    /// </summary>
    private static void Spray(in Magnitudes m, CastType cast, List<DamageEntry> entries)
    {
        // A magick cast returns an empty list rather than throwing.
        if (cast == CastType.Magick)
        {
            return;
        }

        StatusMix(in m, entries);
        LifeStatus(in m, cast, entries);
        if ((m.Element & (Elements.Cold | Elements.Fire | Elements.Lightning | Elements.Steam)) != 0)
        {
            bool self = cast == CastType.Self;
            // SelfFire equals StatusBurn, so for fire a self cast changes nothing; for steam it
            // drops from 280 to 80 per square-root unit.
            float amount = Scale(self ? SelfFire : StatusBurn, m.F) + Scale(Cold, m.C) + Scale(self ? SelfSteam : Steam, m.T);
            entries.Add(new DamageEntry(AttackProperties.Damage, m.Element & (Elements.Cold | Elements.Fire | Elements.Lightning | Elements.Steam), amount, Min1(m.F + m.C + m.T + m.Z)));
        }

        // A self cast never pushes. A weapon cast uses W as the strength and others use 1 + W / 4,
        // so W = 2 gives 1.5.
        if (m.W > 0f && cast != CastType.Self)
        {
            entries.Add(new DamageEntry(AttackProperties.Pushed, Elements.Water, MathF.Truncate(WaterStrength * m.W), cast == CastType.Weapon ? m.W : 1f + m.W / 4f));
            // A zero-amount Water damage entry always follows the push.
            entries.Add(new DamageEntry(AttackProperties.Damage, Elements.Water, 0f, 1f));
        }
    }

    /// <summary>
    /// The damage of a projectile, by its cast.
    /// </summary>
    private static void Projectile(in Magnitudes m, CastType cast, List<DamageEntry> entries)
    {
        switch (cast)
        {
            case CastType.Force:
                ForceProjectile(in m, entries);
                return;
            case CastType.Area:
                AreaProjectile(in m, entries);
                return;
            case CastType.Weapon:
                if ((m.Element & Elements.Ice) != 0)
                {
                    AttackProperties p = AttackProperties.Damage | AttackProperties.Piercing;
                    // Ice counts twice and the entry is tagged Earth only. I = 1 and E = 1 give 2
                    // * 275 + 150 = 700.
                    float amount = 2 * Scale(IceEarth, m.I) + Scale(Earth, m.E);
                    entries.Add(new DamageEntry(p, Elements.Earth, amount, 1f));
                }

                entries.Add(PushEntry(in m, cast));
                entries.Add(BurnStatus(in m));
                return;
            case CastType.Self:
            // Self and any other cast add no entries.
            default:
                return;
        }
    }

    /// <summary>
    /// The damage of a force-cast projectile.
    /// </summary>
    private static void ForceProjectile(in Magnitudes m, List<DamageEntry> entries)
    {
        if (m.E > 0f)
        {
            Elements element = (Elements)((int)m.Element & 257 | (m.I > 0f ? (int)Elements.Cold : 0));
            // Earth and Ice are squared here, not square-rooted: E = 2 and I = 1 give 150 * 4 +
            // 275 = 875.
            entries.Add(new DamageEntry(AttackProperties.Damage, element, Earth * m.E * m.E + IceEarth * m.I * m.I, 1f));
        }
        else if (m.I > 0f)
        {
            // Life is negative and doubled, so L = 1 lowers the amount by 360.
            float amount = Scale(IceEarth, m.I) + Scale(Lightning, m.Z) + Scale(Arcane, m.A) + 2 * Scale(Life, m.L);
            // Ice without Earth adds Cold and Earth on top of all the spell's elements.
            entries.Add(new DamageEntry(AttackProperties.Damage, m.Element | Elements.Cold | Elements.Earth, amount, 1f));
        }

        if (m.I > 0f && (m.Element & (Elements.Water | Elements.Cold | Elements.Fire | Elements.Life | Elements.Steam | Elements.Poison)) != 0)
        {
            // StatusLife is negative, so Life lowers this amount.
            entries.Add(new DamageEntry(AttackProperties.Status, m.Element & (Elements.Water | Elements.Cold | Elements.Fire | Elements.Life | Elements.Steam | Elements.Poison), StatusPoison * Min1(m.P) + StatusLife * Min1(m.L), Min1(m.W + m.C + m.P + m.L)));
        }
    }

    /// <summary>
    /// The damage of an area-cast projectile.
    /// </summary>
    private static void AreaProjectile(in Magnitudes m, List<DamageEntry> entries)
    {
        if ((m.Element & (Elements.Water | Elements.Cold | Elements.Fire | Elements.Life | Elements.Steam | Elements.Poison)) != 0 && (m.Element & (Elements.Water | Elements.Cold | Elements.Fire | Elements.Steam)) != 0)
        {
            entries.Add(new DamageEntry(AttackProperties.Status, m.Element & (Elements.Water | Elements.Cold | Elements.Fire | Elements.Life | Elements.Steam | Elements.Poison), StatusBurn * Min1(m.F), Min1(m.W + m.F + m.C + m.T)));
        }

        LifeStatus(in m, CastType.Area, entries);
        // Each term is a square root. Life's term is negative.
        float damage = Scale(StatusBurn, m.F) + Scale(Cold, m.C) + Scale(Steam, m.T) + Scale(Lightning, m.Z) + Scale(IceEarth, m.I) + Scale(Life, m.L) + Scale(Arcane, m.A);
        // Earth is always added to the elements, even with no Earth magnitude.
        entries.Add(new DamageEntry(AttackProperties.Damage, m.Element & (Elements.Earth | Elements.Lightning | Elements.Arcane | Elements.Life | Elements.Ice | Elements.Steam) | Elements.Earth, damage, Min1(m.F + m.C + m.T + m.Z + m.I + m.A)));
        if (m.W > 0f)
        {
            entries.Add(new DamageEntry(AttackProperties.Pushed, Elements.Water, MathF.Truncate(WaterStrength * m.W), m.W));
        }

        if (m.E > 0f)
        {
            entries.Add(new DamageEntry(AttackProperties.Knockdown, Elements.Earth, MathF.Truncate(Earth * m.E), m.E));
        }
    }

    /// <summary>
    /// The damage of a shield.
    /// </summary>
    private static void Shield(in Magnitudes m, List<DamageEntry> entries)
    {
        // Life takes precedence, so at most one of the life and arcane barrier entries is added.
        // Both are fixed amounts, not scaled.
        if (m.L > 0f)
        {
            entries.Add(new DamageEntry(AttackProperties.Damage, m.Element & (Elements.Arcane | Elements.Life), BarrierLife, 1f));
        }
        else if (m.A > 0f)
        {
            entries.Add(new DamageEntry(AttackProperties.Damage, Elements.Arcane, BarrierArcane, 1f));
        }

        if ((m.Element & (Elements.Water | Elements.Cold | Elements.Fire | Elements.Life | Elements.Steam | Elements.Poison)) != 0)
        {
            entries.Add(BurnStatus(in m));
        }

        if (m.W > 0f)
        {
            // The water push needs Earth or Ice. Its strength is sqrt(W), so W = 4 gives strength
            // 2 and a push of 150.
            if (m.E > 0f || m.I > 0f)
            {
                float str = MathF.Sqrt(m.W);
                entries.Add(new DamageEntry(AttackProperties.Pushed, Elements.Water, MathF.Truncate(ShieldWaterPush * str), str));
            }
        }

        if (m.Z > 0f)
        {
            entries.Add(new DamageEntry(AttackProperties.Damage, Elements.Lightning, Scale(BarrierLightning, m.Z), 1f));
        }

        // The fixed knockback of 500 at magnitude 2 applies only to an arcane shield without Earth
        // or Ice.
        if (m.E + m.I <= 0f && m.A > 0f)
        {
            entries.Add(new DamageEntry(AttackProperties.Knockback, Elements.None, ShieldKnockback, ShieldKnockbackMagnitude));
        }
    }

    /// <summary>
    /// The damage of a beam.
    /// </summary>
    private static void Beam(in Magnitudes m, CastType cast, List<DamageEntry> entries)
    {
        StatusMix(in m, entries, waterHurts: true, steamWets: true);
        LifeStatus(in m, cast, entries);
        bool self = cast == CastType.Self;
        // Life and Arcane use Min1 instead of a square root, so they stop growing past magnitude
        // 1: Arcane 3 still gives 225. Life is negative, so it lowers the total.
        float damage = Scale(self ? SelfFire : StatusBurn, m.F) + Scale(Cold, m.C) + Scale(self ? SelfLightning : 125f, m.Z) + Scale(self ? SelfSteam : Steam, m.T) + Life * Min1(m.L) + (self ? SelfArcane : Arcane) * Min1(m.A);
        entries.Add(new DamageEntry(AttackProperties.Damage, m.Element & (Elements.Cold | Elements.Fire | Elements.Lightning | Elements.Arcane | Elements.Life | Elements.Steam), damage, 1f));
        if (m.W > 0f)
        {
            entries.Add(new DamageEntry(AttackProperties.Pushed, Elements.Water, MathF.Truncate(WaterStrength * m.W), m.W));
        }
    }

    /// <summary>
    /// The damage of a lightning strike.
    /// </summary>
    private static void LightningStrike(in Magnitudes m, List<DamageEntry> entries)
    {
        // The entry carries every element of the spell.
        entries.Add(new DamageEntry(AttackProperties.Damage, m.Element, Scale(Lightning, m.Z) + Scale(Arcane, m.A) + Scale(Life, m.L), 1f));
        StatusMix(in m, entries, waterHurts: true);
        // Passing Area makes the strike add the Earth and Arcane push too.
        entries.Add(PushEntry(in m, CastType.Area));
        if ((m.Element & (Elements.Water | Elements.Cold | Elements.Fire | Elements.Life | Elements.Steam | Elements.Poison)) != 0 || m.T > 0f)
        {
            entries.Add(BurnStatus(in m));
        }
    }

    /// <summary>
    /// The element magnitudes of a spell, negative ones taken as zero.
    /// </summary>
    private readonly struct Magnitudes
    {
        public readonly Elements Element;
        public readonly float E;
        public readonly float W;
        public readonly float C;
        public readonly float F;
        public readonly float Z;
        public readonly float A;
        public readonly float L;
        public readonly float I;
        public readonly float T;
        public readonly float P;

        public Magnitudes(Spell spell)
        {
            Element = spell.Element;
            E = Positive(spell.Earth);
            W = Positive(spell.Water);
            C = Positive(spell.Cold);
            F = Positive(spell.Fire);
            Z = Positive(spell.Lightning);
            A = Positive(spell.Arcane);
            L = Positive(spell.Life);
            I = Positive(spell.Ice);
            T = Positive(spell.Steam);
            P = Positive(spell.Poison);
        }

        /// <summary>
        /// NaN fails the comparison and becomes 0 too, so no later Scale call takes the square root
        /// of a negative or NaN.
        /// </summary>
        private static float Positive(float magnitude) => magnitude > 0f ? magnitude : 0f;
    }
}

/// <summary>The damage a status deals.</summary>
/// <param name="Amount">the damage</param>
/// <param name="Element">the elements of the damage</param>
public readonly record struct StatusDamage(float Amount, Elements Element);

/// <summary>
/// A status effect.
/// </summary>
/// <param name="Dps">the damage per second</param>
/// <param name="Magnitude">the magnitude of the status</param>
/// <param name="Expires">a timed status fades</param>
/// <param name="DamageRest">its damage still owed</param>
public readonly record struct StatusEffect(StatusEffects Type, float Dps, float Magnitude, bool Expires = false, float DamageRest = 0)
{
    /// <summary>
    /// The number of single statuses, one bit each.
    /// </summary>
    public const int Count = 9;

    /// <summary>
    /// Creates a status effect of a single type.
    /// </summary>
    /// <param name="magnitude">the magnitude</param>
    /// <param name="expires"><tt>true</tt> for a timed status.</param>
    public static StatusEffect Create(StatusEffects type, float dps, float magnitude, bool expires = false)
    {
        // The result is discarded; the call only throws for an empty or combined type.
        _ = Index(type);
        _ = Finite(dps, nameof(dps));
        _ = Finite(magnitude, nameof(magnitude));

        // Healing maps magnitude m to 0.5 + 0.5m, so 0 gives 0.5 and 1 gives 1. Steamed, and
        // bleeding that does not expire, always get magnitude 1.
        float magnitude1 = type switch
        {
            StatusEffects.Healing => 0.5f + .5f * magnitude,
            StatusEffects.Steamed => 1f,
            StatusEffects.Bleeding when !expires => 1f,
            _ => magnitude,
        };

        // DamageRest always starts at 0.
        return new StatusEffect(type, dps, magnitude1, expires);
    }

    internal static float Finite(float value, string name)
    {
        // This rejects NaN as well as both infinities.
        if (!float.IsFinite(value))
        {
            throw new ArgumentOutOfRangeException(name, value, "must be finite");
        }

        return value;
    }

    /// <summary>
    /// The bit index of a single status.
    /// Throws for an empty status and for a combination, which has no single index.
    /// </summary>
    public static int Index(StatusEffects type)
    {
        // This rejects empty and negative values, anything above 256 (bit 8, the last of the Count
        // = 9 bits), and any value with more than one bit set.
        if (type <= 0 || type > StatusEffects.Bleeding || (type & type - 1) != 0)
        {
            throw new ArgumentException($"{type} is not a single status", nameof(type));
        }

        // For a single bit, Log2 is its position, so a value of 8 gives 3.
        return BitOperations.Log2((uint)type);
    }

    /// <summary>
    /// Stacks two statuses of the same type.
    /// </summary>
    public static StatusEffect operator +(StatusEffect a, StatusEffect b)
    {
        // An inactive or empty status acts as zero, so adding default returns the other side
        // unchanged. Types are compared only once both are active.
        if (!a.IsActive || a.Type == StatusEffects.None)
        {
            return b;
        }
        if (!b.IsActive || b.Type == StatusEffects.None)
        {
            return a;
        }
        if (a.Type != b.Type)
        {
            throw new ArgumentException($"cannot stack {a.Type} with {b.Type}", nameof(b));
        }

        float restMerged = a.DamageRest + b.DamageRest;
        if (a.Expires && b.Expires)
        {
            // When both statuses are timed, b's dps and magnitude replace a's and only DamageRest
            // is summed, so a + b and b + a can differ.
            return b with { DamageRest = restMerged };
        }
        // Healing keeps the larger magnitude instead of adding, so stacking two heals never raises
        // it above the stronger one.
        float magnitude = a.Type == StatusEffects.Healing ? MathF.Max(a.Magnitude, b.Magnitude) : a.Magnitude + b.Magnitude;
        // Dps is weighted by magnitude unless burning, which keeps the stronger dps. For example,
        // a with magnitude 1 and dps 60 plus b with magnitude 3 and dps 20 gives (60 + 60) / 4 =
        // 30.
        float dps = a.Type == StatusEffects.Burning ? MathF.Max(a.Dps, b.Dps) : (a.Magnitude * a.Dps + b.Magnitude * b.Dps) / (a.Magnitude + b.Magnitude);
        // The merged status never expires once at least one side does not expire.
        return new StatusEffect(a.Type, dps, magnitude, false, restMerged);
    }

    /// <summary>Whether the status has any magnitude.</summary>
    public bool IsActive => Magnitude > 0;
}
