/*
 * Immutable records describe timed animation actions. Each passes its StartTime and EndTime to the
 * AnimationActionContent base and adds its own data, such as a weapon number, velocity, ability,
 * length or visibility flag.
 */
using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

public sealed record SpawnMissileAction(float StartTime, float EndTime, int Weapon, Vector3 Velocity, bool ItemAligned)
    : AnimationActionContent(StartTime, EndTime);

/// <summary>
/// Record equality compares Ability through that type's own Equals, so two actions match only if
/// their abilities do.
/// </summary>
public sealed record SpecialAbilityAction(float StartTime, float EndTime, int Weapon, SpecialAbilityContent Ability)
    : AnimationActionContent(StartTime, EndTime);

public sealed record SuicideAction(float StartTime, float EndTime, bool Overkill) : AnimationActionContent(StartTime, EndTime);

public sealed record ThrowGripAction(float StartTime, float EndTime) : AnimationActionContent(StartTime, EndTime);

public sealed record TongueAction(float StartTime, float EndTime, float MaxLength) : AnimationActionContent(StartTime, EndTime);

public sealed record WeaponVisibilityAction(float StartTime, float EndTime, int Weapon, bool Visible) : AnimationActionContent(StartTime, EndTime);
