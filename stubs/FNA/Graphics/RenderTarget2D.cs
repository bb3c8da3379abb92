// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>
/// A 2D texture that can be drawn into: Clear fills it while it is bound, and it keeps what was cleared
/// into it like any texture. A block-compressed format cannot be a target, so, as XNA picks the nearest
/// format a device can render to, it becomes <see cref="SurfaceFormat.Color"/>.
/// </summary>
public class RenderTarget2D : Texture2D
{
    /// <summary>A target whose contents may be discarded when it is bound again.</summary>
    public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat preferredFormat,
        DepthFormat preferredDepthFormat)
        : this(graphicsDevice, width, height, mipMap, preferredFormat, preferredDepthFormat, 0, RenderTargetUsage.DiscardContents)
    {
    }

    /// <summary>A target with the given multisampling and usage.</summary>
    public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat preferredFormat,
        DepthFormat preferredDepthFormat, int preferredMultiSampleCount, RenderTargetUsage usage)
        : base(graphicsDevice, width, height, mipMap,
            PixelFormats.IsCompressed(preferredFormat) ? SurfaceFormat.Color : preferredFormat)
    {
    }
}
