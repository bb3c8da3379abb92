// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>What lies outside texture coordinates 0..1.</summary>
public enum TextureAddressMode
{
    /// <summary>The texture repeats.</summary>
    Wrap,

    /// <summary>The edge texel repeats.</summary>
    Clamp,
}
