using System.Numerics;
using TelreLin.Content.Levels;
using TelreLin.Engine.Cameras;
using TelreLin.Engine.Rendering;
using TelreLin.Engine.Scripting;
using TelreLin.Engine.Screen;
using TelreLin.Engine.Threading;

namespace TelreLin.Game.Play;

/// <summary>One frame of a playing level: the camera, every model to draw and the scene script's parts.</summary>
public sealed class PlayFrame
{
    /// <summary>What ran this frame.</summary>
    public FrameTiming Timing { get; set; }

    /// <summary>The camera as of the previous frame.</summary>
    public GameCamera Previous { get; set; } = GameCamera.Initial;

    /// <summary>The camera from <see cref="Previous"/> to now.</summary>
    public GameCamera Current { get; set; } = GameCamera.Initial;

    /// <summary>The model to draw behind everything, or <c>null</c>.</summary>
    public string? Model { get; set; }

    /// <summary>Every model drawn this frame: characters, loose bodies, effects.</summary>
    public List<DrawnModel> Models { get; } = [];

    /// <summary>The scene script's drawing, readied for the render thread.</summary>
    public GuiPictures Gui { get; } = new();

    /// <summary>The spells being cast this frame, drawn through 3D space.</summary>
    public SpellPictures Spells { get; } = new();

    /// <summary>The scene script's placed parts, as matrices.</summary>
    public List<Matrix4x4> Parts { get; } = [];

    /// <summary>The level's liquids and their freeze values, for the render thread.</summary>
    public List<LiquidFreeze> Liquids { get; } = [];

    /// <summary>Per part, whether the script highlights it.</summary>
    public List<bool> Highlighted { get; } = [];

    /// <summary>The current scene's name, or <c>null</c> with none.</summary>
    public string? SceneName { get; set; }

    /// <summary>The current scene's settings, or <c>null</c> with none.</summary>
    public SceneSettings? Settings { get; set; }

    /// <summary>The cover crossing a level change, or <c>null</c>.</summary>
    public ScreenCover? Cover { get; set; }

    /// <summary>What the transition draws over everything, or <c>null</c> with none.</summary>
    public TransitionPicture? Transition { get; set; }

    /// <summary>What stopped the level, or <c>null</c> - a script error ends it, the game stays up.</summary>
    public string? Error { get; set; }
}
