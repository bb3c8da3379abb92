using System;
using System.Collections.Generic;
using System.Numerics;
using TelreLin.Gameplay.Combat;
using TelreLin.Gameplay.Items;

namespace TelreLin.Gameplay.Props;

/// <summary>One effect a prop draws, by name, under the given transform.</summary>
public sealed record PropEffect(string Effect, Matrix4x4 Transform);

/// <summary>
/// A prop's archetype — what kind of thing it is and how it behaves, no placement. The mutable part — hit points,
/// status — lives on the prop instance, never here.
/// </summary>
/// <param name="Id">The template's id.</param>
/// <param name="Movable">Whether the prop can be moved.</param>
/// <param name="Pushable">Whether a body walking into the prop moves it.</param>
/// <param name="Solid">Whether the prop blocks bodies.</param>
/// <param name="Mass">The prop's mass; must be positive.</param>
/// <param name="MaxHitPoints">The prop's hit points; zero for one that cannot break.</param>
/// <param name="Resistances">The prop's resistances.</param>
/// <param name="Box">The placed prop's bound.</param>
/// <param name="Gibs">What breaking this prop leaves behind.</param>
/// <param name="GibTrailEffect">The effect laid along a gib's flight; empty for none.</param>
/// <param name="Effects">What the prop draws.</param>
/// <param name="Events">What happens when this prop's status changes.</param>
/// <param name="CanHaveStatus">Whether a status can be set on this prop.</param>
/// <param name="HitEffect">The effect played on a hit; empty for none.</param>
/// <param name="HitSound">The sound played on a hit; empty for none.</param>
public sealed record PropTemplate(
    string Id,
    bool Movable,
    bool Pushable,
    bool Solid,
    float Mass,
    float MaxHitPoints,
    ResistanceTable Resistances,
    PropBox Box,
    IReadOnlyList<PropGib> Gibs,
    string GibTrailEffect,
    IReadOnlyList<PropEffect> Effects,
    IReadOnlyList<EventGroup> Events,
    bool CanHaveStatus = true,
    string HitEffect = "",
    string HitSound = "")
{
    /// <summary>
    /// Zero hit points marks a prop that cannot break, so only a positive value makes it
    /// damageable.
    /// </summary>
    public bool IsDamageable => MaxHitPoints > 0f;

    public void Validate()
    {
        ArgumentException.ThrowIfNullOrEmpty(Id);
        // The negated comparison also rejects NaN, since any comparison with NaN is false;
        // infinity is caught by IsFinite.
        if (!(Mass > 0f) || !float.IsFinite(Mass))
        {
            throw new ArgumentOutOfRangeException(nameof(Mass), Mass,
                $"{Id}: the mass must be positive");
        }

        // NaN fails IsFinite and is rejected here; zero passes, for a prop that cannot break.
        if (!float.IsFinite(MaxHitPoints) || MaxHitPoints < 0f)
            throw new ArgumentOutOfRangeException(nameof(MaxHitPoints), MaxHitPoints,
                $"{Id}: the hit points must not be negative");

        var sides = Box.Sides;
        // One sum checks all six values at once: any NaN or infinity makes it non-finite, and so
        // do finite values large enough to overflow.
        if (!float.IsFinite(sides.X + sides.Y + sides.Z + Box.Corner.X + Box.Corner.Y + Box.Corner.Z)
            || sides.X < 0f || sides.Y < 0f || sides.Z < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(Box), Box,
                $"{Id}: the box must be finite, its sides not negative");
        }

        var turn = Box.Orientation;
        // Only a non-finite or near-zero quaternion is rejected, so the orientation need not be
        // unit length.
        if (!float.IsFinite(turn.X + turn.Y + turn.Z + turn.W) || turn.LengthSquared() < 1e-12f)
        {
            throw new ArgumentOutOfRangeException(nameof(Box), Box,
                $"{Id}: the box's turn must be a finite rotation");
        }

        // Each group checks itself, and the first failure throws and ends validation.
        foreach (var group in Events) group.Validate();
    }
}
