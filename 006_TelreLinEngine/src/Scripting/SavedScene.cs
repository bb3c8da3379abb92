namespace TelreLin.Engine.Scripting;

using System;
using System.Collections.Generic;
using System.Linq;
using TelreLin.Gameplay.Characters;

/// <summary>
/// A scripted scene on disk: <see cref="SceneCheckpoint"/> with references where it had references.
/// </summary>
/// <param name="FirstEntry">Whether this is the first scene: never 'restored', only ever entered.</param>
/// <param name="Scripts">The scene's triggers, or <c>null</c> for a scene without any.</param>
/// <param name="Entities">The scene's actors.</param>
public sealed record SavedScene(
    bool FirstEntry,
    SavedScripts? Scripts,
    List<SavedEntity> Entities)
{
    /// <summary>
    /// Takes the picture of a checkpoint.
    /// </summary>
    /// <param name="scene">The checkpoint to save.</param>
    /// <param name="assets">Reverse lookup for the configs of the loaded actors.</param>
    /// <returns>The checkpoint, on disk.</returns>
    public static SavedScene Of(SceneCheckpoint scene, IScriptAssets assets)
    {
        ArgumentNullException.ThrowIfNull(scene);

        // Actors for which SavedEntity.Of returns null are dropped, so one unsaveable actor does
        // not stop the scene from being saved.
        return new SavedScene(
            scene.FirstEntry,
            scene.Scripts is null ? null : SavedScripts.Of(scene.Scripts),
            scene.Entities.Select(_ => SavedEntity.Of(_, assets)).OfType<SavedEntity>().ToList());
    }

    /// <summary>
    /// Puts the picture back together, against the scenes that are now loaded.
    /// </summary>
    /// <param name="scene">This scene, loaded.</param>
    /// <param name="assets">The content lane.</param>
    /// <returns>The checkpoint, or <c>null</c> if it belongs to another version of this scene.</returns>
    public SceneCheckpoint? Resolve(ScriptScene scene, IScriptAssets assets)
    {
        ScriptScene.Snapshot? scripts = null;

        // A save with scripts needs a loaded scene whose triggers still match it, or the whole
        // checkpoint is rejected. A save without scripts accepts any scene and restores no
        // scripts.
        if (Scripts is not null && ((scene is null) || ((scripts = Scripts.Resolve(scene)) is null)))
        {
            return null;
        }

        // Actors that no longer resolve are dropped, not treated as a mismatch.
        return new SceneCheckpoint(
            FirstEntry,
            scripts,
            [.. Entities.Select(_ => _.Resolve(assets)).OfType<EntityState>()]);
    }
}
