using System;
using System.Collections.Generic;
using System.Numerics;

using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Combat;
using TelreLin.Physics.Characters;

namespace TelreLin.Gameplay.Buffs;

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
