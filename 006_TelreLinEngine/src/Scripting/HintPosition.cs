namespace TelreLin.Engine.Scripting;

/// <summary>
/// Where on the screen a tutorial hint rests; the GUI keeps it 5% in from the side edges and its
/// lower edge at 95% of the height (<c>GuiPass.HintCentre</c>).
/// </summary>
public enum HintPosition
{
    /// <summary>The top left.</summary>
    TopLeft,

    /// <summary>The top, centred across.</summary>
    Top,

    /// <summary>The top right.</summary>
    TopRight,

    /// <summary>Halfway down, on the left.</summary>
    CenterLeft,

    /// <summary>The middle of the screen.</summary>
    Center,

    /// <summary>Halfway down, on the right.</summary>
    CenterRight,

    /// <summary>The bottom left.</summary>
    BottomLeft,

    /// <summary>The bottom, centred across.</summary>
    Bottom,

    /// <summary>The bottom right, where a hint goes unless a script says otherwise.</summary>
    BottomRight,
}
