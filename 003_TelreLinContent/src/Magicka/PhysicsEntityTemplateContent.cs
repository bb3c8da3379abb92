/*
 * Holds a physics entity template's settings as one immutable record: movement flags, mass, hit
 * points, resistances, gibs, hit effects and sounds, model, collision shapes, placed effects,
 * events, id and animation.
 */
using System.Collections.Generic;
using TelreLin.Content.Xna;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Each of the eighteen positional parameters becomes an init-only property, so callers must supply
/// every value.
/// </summary>
public sealed record PhysicsEntityTemplateContent(
    bool Movable,
    bool Pushable,
    bool Solid,
    float Mass,
    int MaxHitPoints,
    bool CanHaveStatus,
    IReadOnlyList<ResistanceContent> Resistances,
    IReadOnlyList<GibContent> Gibs,
    string HitEffect,
    string HitSound,
    string GibTrailEffect,
    ModelContent Model,
    CollisionMeshContent CollisionMesh,
    IReadOnlyList<CollisionBoxContent> Boxes,
    IReadOnlyList<PlacedEffectContent> Effects,
    IReadOnlyList<EventCollectionContent> Events,
    string Id,
    PhysicsEntityAnimationContent Animation);
