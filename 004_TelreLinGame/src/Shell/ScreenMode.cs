namespace TelreLin.Game.Shell;

/// <summary>
/// The window as the settings want it: the width and height in pixels, when given;
/// whether fullscreen; and whether to wait for the vertical retrace.
/// </summary>
public readonly record struct ScreenMode(int? Width, int? Height, bool Fullscreen, bool VSync);
