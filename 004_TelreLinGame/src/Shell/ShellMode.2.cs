namespace TelreLin.Game.Shell;

/// <summary>
/// What the main window is showing.
/// </summary>
public enum ShellMode : byte
{
    /// <summary>The menu.</summary>
    Menu,

    /// <summary>A level is loading and shows its loading picture.</summary>
    Loading,

    /// <summary>The level itself.</summary>
    Play,
}
