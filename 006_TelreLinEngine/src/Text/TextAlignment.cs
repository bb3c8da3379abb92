namespace TelreLin.Engine.Text;

/// <summary>
/// Where a line of text stands against the point it is drawn at.
/// </summary>
public enum TextAlignment
{
    /// <summary>The line starts at the point.</summary>
    Left,

    /// <summary>The line is centred on the point (half its width rounded down).</summary>
    Center,

    /// <summary>The line ends at the point.</summary>
    Right,

    /// <summary><see cref="Center"/>, as the menus spell it.</summary>
    Centre = Center,
}
