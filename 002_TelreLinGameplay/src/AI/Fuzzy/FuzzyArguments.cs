/*
 * Bundles the caster, its target and the alert radius that fuzzy expressions read, and copies
 * their positions and facings once at construction. A formula evaluated later therefore sees one
 * consistent snapshot of those vectors, even though Self and Target stay live references. The
 * public constructor also derives the offset, distance and unit direction from caster to target,
 * while OnSelf builds the caster-only form.
 */
using System;
using System.Numerics;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Entities;

namespace TelreLin.Gameplay.AI.Fuzzy;

public readonly struct FuzzyArguments
{
    public FuzzyArguments(Character self, Entity target, float alertRadius)
    {
        ArgumentNullException.ThrowIfNull(self);
        ArgumentNullException.ThrowIfNull(target);
        Self = self;
        Target = target;
        AlertRadius = alertRadius;
        SelfPosition = self.Position;
        TargetPosition = target.Position;
        SelfFacing = self.Body.Facing;
        // Only a Character has a body facing, so any other entity is given the fixed direction -Z.
        TargetFacing = target is Character character ? character.Body.Facing : -Vector3.UnitZ;
        Delta = TargetPosition - SelfPosition;
        Distance = Delta.Length();
        DeltaNormalized = Delta / Distance;
    }

    /// <summary>
    /// For expressions evaluated against nothing but the caster themselves: the caster also stands in for the target.
    /// </summary>
    public static FuzzyArguments OnSelf(Character self, float alertRadius) => new(self, alertRadius);

    /// <summary>
    /// Delta, Distance and DeltaNormalized are never assigned here, so they keep their zero
    /// defaults.
    /// </summary>
    private FuzzyArguments(Character self, float alertRadius)
    {
        ArgumentNullException.ThrowIfNull(self);
        Self = self;
        Target = self;
        AlertRadius = alertRadius;
        SelfPosition = self.Position;
        TargetPosition = self.Position;
        SelfFacing = self.Body.Facing;
        TargetFacing = self.Body.Facing;
    }

    public Character Self { get; }
    public Entity Target { get; }
    public float AlertRadius { get; }

    public Vector3 SelfPosition { get; }
    public Vector3 TargetPosition { get; }
    public Vector3 SelfFacing { get; }
    public Vector3 TargetFacing { get; }
    public Vector3 Delta { get; }
    public float Distance { get; }
    public Vector3 DeltaNormalized { get; }
}
