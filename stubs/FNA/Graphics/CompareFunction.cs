// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>How a depth or stencil value is compared.</summary>
public enum CompareFunction
{
    /// <summary>Passes when less or equal.</summary>
    LessEqual,
}
