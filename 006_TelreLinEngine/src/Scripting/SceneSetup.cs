using System.Collections.Generic;
using System.Linq;
using TelreLin.Content.Magicka;
using TelreLin.Engine.Navigation;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Navigation;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// The wiring of a level's scene before it plays.
/// </summary>
internal static class SceneSetup
{
    /// <summary>
    /// The level's navigation mesh and each part's navigation surface.
    /// </summary>
    public static NavMesh? Navigation(LevelModelContent? model, ScriptPlaces places)
    {
        if (model is null) return null;

        // Keyed by instance, not equality, so each part finds the surface made for its own content
        // object; From is given the map before Steer reads it.
        var surfaces = new Dictionary<AnimatedLevelPartContent, NavSurface>(ReferenceEqualityComparer.Instance);
        var navigation = LevelNavigation.From(model, surfaces);

        foreach (var part in places.Parts)
            Steer(part, surfaces);

        return navigation;
    }

    /// <summary>
    /// Places the level's authored physics entities, each from its template, while the world has room for them.
    /// </summary>
    public static void PlaceProps(GameWorld world, LevelModelContent? model, IScriptAssets assets)
    {
        foreach (var placement in model?.PhysicsEntities ?? [])
        {
            var template = assets?.Prop($"data/physicsentities/{placement.Template}");
            // Once the world holds 512 entities the remaining placements are skipped; a missing
            // template skips only its own placement.
            if (template is not null && world.Entities.Entities.Count < EntityManager.Capacity)
                ScriptProps.Place(world, template, LevelNavigation.ToNumerics(placement.Transform));
        }
    }

    /// <summary>Down from a part to each of its children, giving each its own surface.</summary>
    private static void Steer(ScenePart part, Dictionary<AnimatedLevelPartContent, NavSurface> surfaces)
    {
        // A part with no surface gets null, replacing any it had.
        part.Navigation = surfaces.GetValueOrDefault(part.Content);
        foreach (var child in part.Children)
            Steer(child, surfaces);
    }
}
