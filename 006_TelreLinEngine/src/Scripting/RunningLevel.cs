using Microsoft.Xna.Framework;
using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Characters;
using TelreLin.Gameplay.Navigation;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// A level that has been loaded and is being played.  Binds a scene to a shared
/// <see cref="GameWorld"/> and hands the world's entities its bestiary and navmesh.
/// </summary>
public sealed class RunningLevel
{
    public RunningLevel(GameWorld world, LevelModelContent model, SceneDefinition scene,
        IBestiary? bestiary, ScriptLevel? level = null, ScriptRegistry? registry = null,
        ScriptGame? game = null, bool looped = false, int seed = 0, IScriptAssets? assets = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(scene);
        World = world;
        // A missing level or registry falls back to an empty level and the engine registry.
        Scene = new(scene, level ?? new(), registry ?? ScriptRegistry.Engine(), world, looped, seed, new ScriptPlaces(model), game, assets);
        (Bestiary, NavMesh) = (bestiary, SceneSetup.Navigation(model, Scene.Places));
        world.Entities.Bestiary = Bestiary;
        world.Entities.NavMesh = NavMesh;
        SceneSetup.PlaceProps(world, model, assets);
        // Entered after the bestiary, navmesh and props are in place, so entry scripts see them.
        Scene.Enter();
    }

    public IBestiary? Bestiary { get; }

    public NavMesh NavMesh { get; }

    public GameWorld World { get; }

    public ScriptScene Scene { get; }

    /// <summary>The scene's script level.</summary>
    public ScriptLevel Level => Scene.Level;

    /// <summary>Advances the world, the level and the scene scripts by one frame.</summary>
    public void Tick(float dt)
    {
        // The world steps first, then the level, then the scene scripts, so scripts see this
        // frame's state.
        World.Tick(dt);
        Level.Update(dt, Scene.Game.InCutscene);
        Scene.Update(dt);
    }

    /// <summary>Unhooks the level from the shared session before another level becomes active.</summary>
    public void Leave()
    {
        Scene.Leave();
        // These are cleared only if still this level's, so a level that has already installed its
        // own keeps them.
        if (World.Entities.Bestiary == Bestiary) World.Entities.Bestiary = null;
        if (World.Entities.NavMesh == NavMesh) World.Entities.NavMesh = null;
    }
}
