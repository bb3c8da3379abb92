// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>A cube texture whose faces can be drawn into, one face bound at a time (for point-light shadows).</summary>
public class RenderTargetCube : TextureCube
{
    /// <summary>A cube target of <paramref name="size"/> pixels a side; a block-compressed format becomes Color, as for 2D targets.</summary>
    public RenderTargetCube(GraphicsDevice graphicsDevice, int size, bool mipMap, SurfaceFormat preferredFormat,
        DepthFormat preferredDepthFormat)
        : base(graphicsDevice, size, mipMap, PixelFormats.IsCompressed(preferredFormat) ? SurfaceFormat.Color : preferredFormat)
    {
    }
}
