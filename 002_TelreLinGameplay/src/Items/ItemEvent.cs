/*
 * Immutable records for item event kinds, each deriving from the abstract ItemEvent, so one
 * ItemEvent value can hold any of them and be told apart by its type.
 */
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Spells;
using System.Collections.Generic;

namespace TelreLin.Gameplay.Items;

public abstract record ItemEvent;

public sealed record DamageEvent(DamageEntry Damage, bool VelocityBased = false) : ItemEvent;

public sealed record SplashEvent(DamageEntry Damage, float Radius) : ItemEvent;

public sealed record DamageOwnerEvent(DamageEntry Damage, bool VelocityBased = false) : ItemEvent;

public sealed record SoundEvent(string Cue, int Banks, float Magnitude) : ItemEvent;

public sealed record EffectEvent(string Effect, bool Follow, bool WorldAlign) : ItemEvent;

public sealed record RemoveEvent(int Bounces) : ItemEvent;

/// <summary>
/// Unlike SplashEvent, this carries a list of damage entries instead of a single one.
/// </summary>
public sealed record BlastEvent(IReadOnlyList<DamageEntry> Damage, float Radius) : ItemEvent;
