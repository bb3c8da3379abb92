using TelreLin.Engine.Rendering;
using TelreLin.Engine.Screen;
using TelreLin.Game.Play;
namespace TelreLin.Game.Shell;

/// <summary>What the shell presents to the drawing thread each frame</summary>
public sealed class ShellFrame
{
    /// <summary>The screen the play world is drawn into</summary>
    public PlayFrame Play { get; } = new();

    /// <summary>What the interface draws: the tome, the dialog boxes, the pointer</summary>
    public MenuPicture Menu { get; } = new();

    /// <summary>
    /// Can differ from the simulation's mode: it reads Loading while a loaded level waits to be
    /// shown.
    /// </summary>
    public ShellMode Mode { get; set; } = ShellMode.Menu;

    /// <summary>The level being played, for the GUI to find its spells by</summary>
    public int Level { get; set; }

    /// <summary>The display in hand, fixed before the play's step is taken</summary>
    public EffectChannel? Channel { get; set; }

    /// <summary>Whether this frame's play picture is the one a level's TV shows</summary>
    public bool CaptureShot { get; set; }

    /// <summary>The language the menu's own strings are printed in</summary>
    public string Language { get; set; } = "eng";

    /// <summary>The screen to make before the frame must be drawn, when it must be changed</summary>
    public ScreenMode? Screen { get; set; }
}
