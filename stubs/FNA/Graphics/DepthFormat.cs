// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The depth (and stencil) buffer a back buffer or render target has.</summary>
public enum DepthFormat
{
    /// <summary>No depth buffer.</summary>
    None,

    /// <summary>24-bit depth.</summary>
    Depth24,

    /// <summary>24-bit depth with an 8-bit stencil.</summary>
    Depth24Stencil8,
}
