// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>How texels are sampled.</summary>
public enum TextureFilter
{
    /// <summary>Bilinear, with linear mip blending.</summary>
    Linear,

    /// <summary>Nearest texel.</summary>
    Point,
}
