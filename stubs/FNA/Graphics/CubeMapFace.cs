// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The six faces of a cube texture, in XNA's order.</summary>
public enum CubeMapFace
{
    /// <summary>+X.</summary>
    PositiveX,

    /// <summary>-X.</summary>
    NegativeX,

    /// <summary>+Y.</summary>
    PositiveY,

    /// <summary>-Y.</summary>
    NegativeY,

    /// <summary>+Z.</summary>
    PositiveZ,

    /// <summary>-Z.</summary>
    NegativeZ,
}
