// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>How triangles are turned into pixels: here, which winding is culled. The stand-in keeps the value.</summary>
public class RasterizerState : GraphicsResource
{
    /// <summary>Culls clockwise triangles.</summary>
    public static readonly RasterizerState CullClockwise = new("RasterizerState.CullClockwise", CullMode.CullClockwiseFace);

    /// <summary>Culls counter-clockwise triangles (XNA's default: its front faces wind clockwise).</summary>
    public static readonly RasterizerState CullCounterClockwise =
        new("RasterizerState.CullCounterClockwise", CullMode.CullCounterClockwiseFace);

    /// <summary>Culls nothing.</summary>
    public static readonly RasterizerState CullNone = new("RasterizerState.CullNone", CullMode.None);

    /// <summary>A state that culls counter-clockwise triangles.</summary>
    public RasterizerState() : base(null)
    {
    }

    private RasterizerState(string name, CullMode cull) : base(null)
    {
        Name = name;
        CullMode = cull;
    }

    /// <summary>The state's name (the built-in ones are named after their field).</summary>
    public string? Name { get; set; }

    /// <summary>Which winding is culled.</summary>
    public CullMode CullMode { get; set; } = CullMode.CullCounterClockwiseFace;
}
