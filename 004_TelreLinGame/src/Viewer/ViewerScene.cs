using TelreLin.Content.Levels;

namespace TelreLin.Game.Viewer;

/// <summary>The scene the viewer was asked for.</summary>
public sealed record ViewerScene(
    string Level,
    string Scene,
    string Model,
    SceneSettings? Settings = null);
