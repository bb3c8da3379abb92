// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>What happens to a render target's contents when it is bound again.</summary>
public enum RenderTargetUsage
{
    /// <summary>The contents may be lost.</summary>
    DiscardContents,

    /// <summary>The contents are kept.</summary>
    PreserveContents,
}
