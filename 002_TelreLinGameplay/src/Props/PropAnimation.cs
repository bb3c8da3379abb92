using System.Numerics;
using TelreLin.Gameplay.Animation;

namespace TelreLin.Gameplay.Props;

/// <summary>Plays a prop effect at the prop's root.</summary>
public sealed record PropEffectCue(PhysicsProp Prop, PropEffect Effect) :
    AnimationCue;

/// <summary>A prop's effect ended.</summary>
public sealed record PropEffectsEndCue(PhysicsProp Prop) : AnimationCue;

/// <summary>
/// A prop broke apart: its gibs scatter from <see cref="Position"/> within
/// <see cref="Radius"/>, each carrying the optional
/// <see cref="TrailEffect">trail effect</see>; <see cref="Frozen"/> marks a
/// frozen prop.
/// </summary>
public sealed record GibsCue(IReadOnlyList<PropGib> Gibs, Vector3 Position,
    float Radius, string? TrailEffect, bool Frozen) : AnimationCue;
