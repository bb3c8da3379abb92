// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// A display adapter and the modes its screen offers. The stand-in has one adapter; until the window layer
/// tells it the real screen (see <see cref="SetDisplayModes"/>), it offers the usual desktop sizes up to 1920 x 1080.
/// </summary>
public sealed class GraphicsAdapter
{
    private static readonly GraphicsAdapter defaultAdapter = new();

    private DisplayMode current;
    private IReadOnlyList<DisplayMode> supported;

    private GraphicsAdapter()
    {
        // Common 16:9, 16:10 and 4:3 sizes, smallest first as XNA lists them.
        supported = new (int Width, int Height)[]
            { (800, 600), (1024, 768), (1280, 720), (1280, 800), (1366, 768), (1600, 900), (1680, 1050), (1920, 1080) }
            .Select(size => new DisplayMode(size.Width, size.Height)).ToArray();
        current = supported[^1];
    }

    /// <summary>The adapter the game runs on.</summary>
    public static GraphicsAdapter DefaultAdapter => defaultAdapter;

    /// <summary>The mode the screen shows now.</summary>
    public DisplayMode CurrentDisplayMode => current;

    /// <summary>Every mode the screen offers, smallest first.</summary>
    public IEnumerable<DisplayMode> SupportedDisplayModes => supported;

    /// <summary>
    /// Records the screen's real modes (for the window layer, which asks SDL): the current one and every
    /// one offered; the current one is offered too even when the list lacks it.
    /// </summary>
    internal void SetDisplayModes(DisplayMode currentMode, IEnumerable<DisplayMode> modes)
    {
        var list = modes.OrderBy(m => m.Width * m.Height).ThenBy(m => m.Width).ToList();
        if (!list.Any(m => m.Width == currentMode.Width && m.Height == currentMode.Height))
            list.Add(currentMode);
        current = currentMode;
        supported = list;
    }
}
