namespace TelreLin.Game.Shell;

/// <summary>Where the shell's one step is</summary>
public enum ShellMode
{
    /// <summary>
    /// The switches in the shell treat every value other than Menu and Loading as play.
    /// </summary>
    Menu,
    Loading,
    Play,
}
