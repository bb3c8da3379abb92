// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>How triangles are turned into pixels: here, which winding is culled. The stand-in keeps the value.</summary>
public class RasterizerState : GraphicsResource
{
    /// <summary>Culls clockwise triangles.</summary>
    public static readonly RasterizerState CullClockwise = new(CullMode.CullClockwiseFace);

    /// <summary>Culls counter-clockwise triangles (XNA's default: its front faces wind clockwise).</summary>
    public static readonly RasterizerState CullCounterClockwise =
        new(CullMode.CullCounterClockwiseFace);

    /// <summary>Culls nothing.</summary>
    public static readonly RasterizerState CullNone = new(CullMode.None);

    private RasterizerState(CullMode cull) : base(null)
    {
        CullMode = cull;
    }

    /// <summary>Which winding is culled.</summary>
    public CullMode CullMode { get; set; } = CullMode.CullCounterClockwiseFace;
}
