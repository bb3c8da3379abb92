// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>How a depth or stencil value is compared.</summary>
public enum CompareFunction
{
    /// <summary>Always passes.</summary>
    Always,

    /// <summary>Never passes.</summary>
    Never,

    /// <summary>Passes when less.</summary>
    Less,

    /// <summary>Passes when less or equal.</summary>
    LessEqual,

    /// <summary>Passes when equal.</summary>
    Equal,

    /// <summary>Passes when greater or equal.</summary>
    GreaterEqual,

    /// <summary>Passes when greater.</summary>
    Greater,

    /// <summary>Passes when different.</summary>
    NotEqual,
}
