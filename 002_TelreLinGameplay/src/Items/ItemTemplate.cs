using TelreLin.Gameplay.Buffs;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Spells;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace TelreLin.Gameplay.Items;

/// <summary>
/// One piece of kit an entity handles: how it blocks, what it resists, how it strikes, fires and
/// recharges, and where it attaches to its wielder.
/// </summary>
public sealed record ItemTemplate(
    string Id,
    WeaponClass WeaponClass = WeaponClass.Default,
    int BlockValue = 0,
    ResistanceTable? Resistances = null,
    PassiveAbility PassiveAbility = PassiveAbility.None,
    float PassiveValue = 0f,
    float CooldownTime = 0f,
    float MeleeRange = 0f,
    bool MeleeMultiHit = false,
    bool Pickable = false,
    bool Bound = false,
    Matrix4x4? Attach0 = null,
    Matrix4x4? Attach1 = null,
    IReadOnlyList<EventGroup>? Melee = null,
    IReadOnlyList<Aura>? Auras = null,
    GunTemplate? Gun = null,
    RangedTemplate? Ranged = null,
    ItemBounds? Bounds = null,
    SpecialAbilityTemplate? Special = null,
    float SpecialRechargeTime = 0f
)
{
    public bool PauseSounds { get; init; }

    /// <summary>The sounds this item plays.</summary>
    public IReadOnlyList<TemplateSound> Sounds { get; init; } = Array.Empty<TemplateSound>();

    /// <summary>
    /// Throws when the template is inconsistent: a missing id, negative or non-finite values, unknown
    /// enum values, invalid event groups, auras or sub-templates, bad bounds, or a gun on a class that
    /// does not fire.
    /// </summary>
    public void Validate()
    {
        // Only a null id is rejected here.
        ArgumentNullException.ThrowIfNull(Id);
        if (BlockValue < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(BlockValue), BlockValue, "must not be negative");
        }

        // NaN fails this comparison too, so it is left to the finiteness loop below.
        if (SpecialRechargeTime < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(SpecialRechargeTime), SpecialRechargeTime, "must not be negative");
        }

        // PassiveValue, CooldownTime and MeleeRange need only be finite here; a negative value
        // passes.
        foreach ((float value, string name) in new[] { (PassiveValue, nameof(PassiveValue)), (CooldownTime, nameof(CooldownTime)), (MeleeRange, nameof(MeleeRange)), (SpecialRechargeTime, nameof(SpecialRechargeTime)) })
        {
            if (!float.IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(name, value, "must be finite");
            }
        }

        // A cast number with no declared member is rejected, even one that combines declared
        // values.
        if (!Enum.IsDefined(WeaponClass))
        {
            throw new ArgumentOutOfRangeException(nameof(WeaponClass), WeaponClass, "unknown weapon class");
        }

        if (!Enum.IsDefined(PassiveAbility))
        {
            throw new ArgumentOutOfRangeException(nameof(PassiveAbility), PassiveAbility, "unknown passive ability");
        }

        // A missing list counts as empty, but a null entry throws, naming the list.
        foreach (EventGroup? group in Melee ?? Array.Empty<EventGroup>())
        {
            ArgumentNullException.ThrowIfNull(group, nameof(Melee));
            group.Validate();
        }

        foreach (Aura? aura in Auras ?? Array.Empty<Aura>())
        {
            ArgumentNullException.ThrowIfNull(aura, nameof(Auras));
            aura.Validate();
        }

        Gun?.Validate();
        Ranged?.Validate();
        Special?.Validate();
        // A zero-size box, with its minimum equal to its maximum, passes.
        if (Bounds is { } box && (!Finite(box.Min) || !Finite(box.Max) || !(box.Min.X <= box.Max.X && box.Min.Y <= box.Max.Y && box.Min.Z <= box.Max.Z)))
        {
            throw new ArgumentOutOfRangeException(nameof(Bounds), Bounds, "must be finite, its minimum within its maximum");
        }

        // The sub-templates are validated first, so a malformed gun reports its own fault before
        // this class check.
        if (Gun is not null && !Guns.IsGun(WeaponClass))
        {
            throw new ArgumentException($"{Id}: only the gun classes fire", nameof(Gun));
        }
    }

    private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}
