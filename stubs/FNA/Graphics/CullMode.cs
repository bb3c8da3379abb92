// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>Which triangles are dropped by their winding.</summary>
public enum CullMode
{
    /// <summary>No triangle is culled.</summary>
    None,

    /// <summary>Clockwise triangles are culled.</summary>
    CullClockwiseFace,

    /// <summary>Counter-clockwise triangles are culled.</summary>
    CullCounterClockwiseFace,
}
