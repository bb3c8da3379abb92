/*
 * Immutable records describing actions tied to a time window of an animation: each sealed action
 * passes its StartTime and EndTime to the abstract base and adds its own parameters, so the window
 * can be read through the base type alone.
 */
using System.Collections.Generic;

namespace TelreLin.Content.Magicka;

public abstract record AnimationActionContent(float StartTime, float EndTime);

public sealed record BlockAction(float StartTime, float EndTime, int Weapon) : AnimationActionContent(StartTime, EndTime);

public sealed record BreakFreeAction(float StartTime, float EndTime, float Magnitude, int Weapon) : AnimationActionContent(StartTime, EndTime);

public sealed record CameraShakeAction(float StartTime, float EndTime, float Duration, float Magnitude) : AnimationActionContent(StartTime, EndTime);

public sealed record CastSpellAction(float StartTime, float EndTime, string Source) : AnimationActionContent(StartTime, EndTime);

public sealed record CrouchAction(float StartTime, float EndTime, float Radius, float Length) : AnimationActionContent(StartTime, EndTime);

/// <summary>
/// Record equality compares Damages by reference, so two actions with equal but separate lists are
/// not equal.
/// </summary>
public sealed record DamageGripAction(float StartTime, float EndTime, bool DamageToOwner, IReadOnlyList<DamageContent> Damages) : AnimationActionContent(StartTime, EndTime);

public sealed record DealDamageAction(float StartTime, float EndTime, int Weapon, DamageTargets Targets) : AnimationActionContent(StartTime, EndTime);
