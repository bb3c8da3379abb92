using TelreLin.Content;
using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;
using TelreLin.Gameplay;
using TelreLin.Gameplay.Entities;
using TelreLin.Gameplay.Liquids;
using TelreLin.Gameplay.Navigation;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// One loaded scene's scripting state: its compiled actions, its instantiated
/// entities, its liquids and its navigation surface.
/// </summary>
public sealed class LevelScene
{
    /// <summary>
    /// Scripts, Model and NavMesh start as null and must be assigned before anything reads them;
    /// the constructor sets only the name-derived parts.
    /// </summary>
    internal LevelScene(SceneDefinition definition)
    {
        Definition = definition;
        // Key depends only on the definition's name, so renaming a scene changes its identity in
        // region tables and saves.
        Key = LegacyStringHash.Lower(definition.Name);
    }

    /// <summary>The PAK definition that produced this scene.</summary>
    public SceneDefinition Definition { get; }

    /// <summary>The scene's identity in the region tables and save files.</summary>
    public int Key { get; }

    /// <summary>The entity scripts, already dependency-ordered.</summary>
    public ScriptScene Scripts { get; internal set; } = null!;

    /// <summary>The scene's geometry and lights, for the renderer.</summary>
    public LevelModelContent Model { get; internal set; } = null!;

    /// <summary>Entities the scripts keep (gems, their children, the list).</summary>
    internal List<Entity> Kept { get; } = new();

    /// <summary>
    /// Instantiations deferred by other scripts, in push order (which is also
    /// FIFO): `push` means "later", so the replay order is the spawn order.
    /// </summary>
    internal List<EntityState> Pending { get; } = new();

    /// <summary>
    /// The action executions one activation ran, replayed by
    /// <c>run</c> actions that target this scene.
    /// </summary>
    internal List<ScriptAction> Replay { get; } = new();

    /// <summary>Whether the scene has not been entered before.</summary>
    public bool IsFirstEntry { get; internal set; } = true;

    /// <summary>The scene's liquids (small water pits).</summary>
    public IReadOnlyList<Liquid> Liquids { get; internal set; } = [];

    /// <summary>
    /// The surface walkers path on.
    /// </summary>
    public NavMesh NavMesh { get; internal set; } = null!;
}
