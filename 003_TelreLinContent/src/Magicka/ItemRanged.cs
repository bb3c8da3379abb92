/*
 * Holds an item's ranged settings as an immutable record: aiming values, gun firing and effect
 * settings, tracer sprites, a projectile model and two event lists.
 */
using TelreLin.Content.Xna;
using System.Collections.Generic;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Record equality compares the two lists by reference, not by their contents.
/// </summary>
public sealed record ItemRanged(
    float Range,
    bool Facing,
    float Homing,
    float Elevation,
    float Danger,
    float GunRange,
    int GunClip,
    int GunRate,
    float GunAccuracy,
    string GunSound,
    string GunMuzzleEffect,
    string GunShellsEffect,
    float TracerVelocity,
    string NonTracerSprite,
    string TracerSprite,
    IReadOnlyList<EventCollectionContent> GunConditions,
    ExternalReference ProjectileModel,
    IReadOnlyList<EventCollectionContent> RangedConditions);
