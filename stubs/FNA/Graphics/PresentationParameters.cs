// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>How a device presents: the back buffer's size and formats, and the window it shows in.</summary>
public class PresentationParameters
{
    /// <summary>The back buffer's width in pixels.</summary>
    public int BackBufferWidth { get; set; } = 800;

    /// <summary>The back buffer's height in pixels.</summary>
    public int BackBufferHeight { get; set; } = 480;

    /// <summary>The back buffer's pixel format.</summary>
    public SurfaceFormat BackBufferFormat { get; set; } = SurfaceFormat.Color;

    /// <summary>The back buffer's depth (and stencil) buffer.</summary>
    public DepthFormat DepthStencilFormat { get; set; } = DepthFormat.None;

    /// <summary>Whether frames wait for the screen's refresh.</summary>
    public PresentInterval PresentationInterval { get; set; } = PresentInterval.Default;

    /// <summary>A copy, so that a device keeps values its caller may change afterwards.</summary>
    public PresentationParameters Clone() => (PresentationParameters)MemberwiseClone();
}
