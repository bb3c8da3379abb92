// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>Which buffers Clear fills.</summary>
[Flags]
public enum ClearOptions
{
    /// <summary>The colour target.</summary>
    Target = 1,

    /// <summary>The depth buffer.</summary>
    DepthBuffer = 2,

    /// <summary>The stencil buffer.</summary>
    Stencil = 4,
}
