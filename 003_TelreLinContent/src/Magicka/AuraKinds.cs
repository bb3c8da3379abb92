/*
 * Declares aura variants as sealed positional records. Each one passes the same eight shared
 * parameters unchanged to the AuraContent base and adds its own payload. Small value records for
 * damage, resistance and sound data follow, and all of them compare by value.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

#region BuffAura

/// <summary>
/// The payload here is a whole BuffContent rather than a single number.
/// </summary>
public sealed record BuffAura(
    AuraTarget Target,
    BuffVisualCategory Visual,
    Vector3 Color,
    string Effect,
    float Ttl,
    float Radius,
    string TargetTypes,
    int TargetFaction,
    BuffContent Buff)
    : AuraContent(Target, Visual, Color, Effect, Ttl, Radius, TargetTypes, TargetFaction);

#endregion

#region DeflectAura

public sealed record DeflectAura(
    AuraTarget Target,
    BuffVisualCategory Visual,
    Vector3 Color,
    string Effect,
    float Ttl,
    float Radius,
    string TargetTypes,
    int TargetFaction,
    float Strength)
    : AuraContent(Target, Visual, Color, Effect, Ttl, Radius, TargetTypes, TargetFaction);

#endregion

#region BoostAura

public sealed record BoostAura(
    AuraTarget Target,
    BuffVisualCategory Visual,
    Vector3 Color,
    string Effect,
    float Ttl,
    float Radius,
    string TargetTypes,
    int TargetFaction,
    float Magnitude)
    : AuraContent(Target, Visual, Color, Effect, Ttl, Radius, TargetTypes, TargetFaction);

#endregion

#region LifeStealAura

public sealed record LifeStealAura(
    AuraTarget Target,
    BuffVisualCategory Visual,
    Vector3 Color,
    string Effect,
    float Ttl,
    float Radius,
    string TargetTypes,
    int TargetFaction,
    float Amount)
    : AuraContent(Target, Visual, Color, Effect, Ttl, Radius, TargetTypes, TargetFaction);

#endregion

#region LoveAura

/// <summary>
/// This is the only variant with two extra values, a radius and lifetime of its own beside the base
/// Radius and Ttl.
/// </summary>
public sealed record LoveAura(
    AuraTarget Target,
    BuffVisualCategory Visual,
    Vector3 Color,
    string Effect,
    float Ttl,
    float Radius,
    string TargetTypes,
    int TargetFaction,
    float LoveRadius,
    float LoveTtl)
    : AuraContent(Target, Visual, Color, Effect, Ttl, Radius, TargetTypes, TargetFaction);

#endregion

#region Damage & Sounds

/// <summary>
/// As a readonly record struct it is copied on assignment, and its members cannot be reassigned
/// after construction.
/// </summary>
public readonly record struct DamageContent(AttackProperties Attack, Elements Elements, float Amount, float Magnitude);

public readonly record struct ResistanceContent(Elements Elements, float Multiplier, float Modifier, bool StatusResistance);

/// <summary>
/// Unlike the two structs above, this is a reference type, so a variable of it can hold null.
/// </summary>
public sealed record SoundContent(string Cue, SoundBanks Banks);

#endregion
