using System.Numerics;

using TelreLin.Gameplay.Entities;

namespace TelreLin.Engine.Dialogs;

/// <summary>Where a speech box belongs: its owning entity, optionally a point of the world
/// and a point on screen.</summary>
public readonly record struct DialogAnchor(Entity Owner, Vector3? At = null, Vector2? OnScreen = null);
