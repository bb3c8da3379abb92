/*
 * Three immutable ability records each hand their first four values to the AbilityContent base and
 * add their own range, aim and weapon or damage data.
 */
using System.Collections.Generic;

namespace TelreLin.Content.Magicka;

public sealed record RangedAbility(
    float Cooldown,
    AbilityTarget Target,
    string Fuzzy,
    IReadOnlyList<string> Animations,
    float MinRange,
    float MaxRange,
    float Elevation,
    float Arc,
    float Accuracy,
    IReadOnlyList<int> Weapons)
    : AbilityContent(Cooldown, Target, Fuzzy, Animations);

/// <summary>
/// MaxRange comes before MinRange here, unlike RangedAbility, so any positional construction must
/// follow each record's own parameter order.
/// </summary>
public sealed record SpecialAbilityAbility(
    float Cooldown,
    AbilityTarget Target,
    string Fuzzy,
    IReadOnlyList<string> Animations,
    float MaxRange,
    float MinRange,
    float Angle,
    int Weapon)
    : AbilityContent(Cooldown, Target, Fuzzy, Animations);

public sealed record ThrowGripAbility(
    float Cooldown,
    AbilityTarget Target,
    string Fuzzy,
    IReadOnlyList<string> Animations,
    float MaxRange,
    float MinRange,
    float Elevation,
    IReadOnlyList<DamageContent> Damages)
    : AbilityContent(Cooldown, Target, Fuzzy, Animations);
