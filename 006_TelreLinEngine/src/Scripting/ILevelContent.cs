using TelreLin.Content.Levels;
using TelreLin.Content.Magicka;

namespace TelreLin.Engine.Scripting;

/// <summary>
/// Where a <see cref="PlayedLevel"/> gets its scenes from: each scene's definition by its file, and
/// each level model by its asset name. <see cref="ContentLevel"/> reads them out of a content
/// folder; tests hand in scenes of their own.
/// </summary>
public interface ILevelContent
{
    /// <summary>The scene definition read from the scene file at <paramref name="path"/>.</summary>
    SceneDefinition Scene(string path);

    /// <summary>The level model loaded from the asset <paramref name="asset"/>.</summary>
    LevelModelContent Model(string asset);
}
