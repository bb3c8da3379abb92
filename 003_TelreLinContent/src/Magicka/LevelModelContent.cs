/*
 * Gathers one level's render geometry, lights, effects, physics, collision and camera meshes,
 * triggers, locators and navigation mesh into a single immutable record.
 */
using System.Collections.Generic;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Record equality calls each list's own Equals, which for arrays and List&lt;T&gt; compares
/// references rather than elements.
/// </summary>
public sealed record LevelModelContent(
    Content.PolygonHead.BiTreeModelContent Geometry,
	IReadOnlyList<AnimatedLevelPartContent> AnimatedParts,
	IReadOnlyList<LevelLightContent> Lights,
	IReadOnlyList<VisualEffectPlacement> Effects,
	IReadOnlyList<PhysicsEntityPlacement> PhysicsEntities,
	IReadOnlyList<LiquidContent> Liquids,
	IReadOnlyList<ForceFieldContent> ForceFields,
	IReadOnlyList<CollisionMeshContent> CollisionMeshes,
	CollisionMeshContent CameraMesh,
	IReadOnlyList<TriggerAreaContent> TriggerAreas,
	IReadOnlyList<LocatorContent> Locators,
	NavMeshContent NavMesh)
{

}
