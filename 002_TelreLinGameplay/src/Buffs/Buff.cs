using System;
using System.Collections.Generic;
using System.Numerics;

using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.World;
using TelreLin.Physics.Characters;

namespace TelreLin.Gameplay.Buffs;

/// <summary>
/// An effect expanding around its source on a short schedule, hitting different things.
/// </summary>
/// <param name="Target">What the aura is applied to.</param>
/// <param name="Ttl">How long the aura lasts.</param>
/// <param name="Radius">Radius of the effect.</param>
/// <param name="TargetTypes">Which kinds of character the aura applies to.</param>
/// <param name="TargetFaction">Which faction. `Factions.None` for neither.</param>
/// <param name="Visual">How the aura is drawn.</param>
/// <param name="Color">Tint of the effect, as `r g b`.</param>
/// <param name="Effect">The spell effect drawn around the aura, if any.</param>
public abstract record Aura(
    AuraTarget Target,
    float Ttl,
    float Radius,
    IReadOnlyList<string>? TargetTypes = null,
    Factions TargetFaction = Factions.None,
    BuffVisual Visual = BuffVisual.None,
    Vector3 Color = default,
    string Effect = "") {
    /// <summary>Update period, in seconds.</summary>
    public const float Period = 0.25f;

    /// <summary>
    /// Ttl must be finite but may be zero or negative. Radius must be finite and not negative. NaN
    /// fails both.
    /// </summary>
    public virtual void Validate() {
        if (!float.IsFinite(Ttl)) { throw new ArgumentOutOfRangeException(nameof(Ttl), Ttl, "must be finite"); }
        if (Radius < 0 || !float.IsFinite(Radius)) {
            throw new ArgumentOutOfRangeException(nameof(Radius), Radius, "must be finite and not negative");
        }
        // Both values must be named members of their enums. The message names Target even when
        // Visual is the bad one.
        if (!Enum.IsDefined(Target) || !Enum.IsDefined(Visual)) {
            throw new ArgumentOutOfRangeException(nameof(Target), Target, "unknown target or look");
        }
        // Effect may be empty, but not null.
        ArgumentNullException.ThrowIfNull(Effect);
    }
}

/// <summary>
/// An aura giving targets a timed buff.
/// </summary>
/// <param name="Buff">The buff given to the targets.</param>
public sealed record BuffAura(
    AuraTarget Target,
    float Ttl,
    float Radius,
    Buff Buff,
    IReadOnlyList<string>? TargetTypes = null,
    Factions TargetFaction = Factions.None,
    BuffVisual Visual = BuffVisual.None,
    Vector3 Color = default,
    string Effect = "")
    : Aura(Target, Ttl, Radius, TargetTypes, TargetFaction, Visual, Color, Effect) {
    public override void Validate() {
        base.Validate();
        ArgumentNullException.ThrowIfNull(Buff);
        // The base rules are checked first, then the buff's own rules.
        Buff.Validate();
    }
}

/// <summary>
/// An aura bending the path of projectiles and effects away from its source.
/// </summary>
/// <param name="Strength">How hard the source pushes.</param>
public sealed record DeflectAura(
    AuraTarget Target,
    float Ttl,
    float Radius,
    float Strength,
    BuffVisual Visual = BuffVisual.None,
    Vector3 Color = default,
    string Effect = "")
    : Aura(Target, Ttl, Radius, null, Factions.None, Visual, Color, Effect);
