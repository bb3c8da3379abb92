// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics;

/// <summary>A vertex with a position, a colour and texture coordinates (24 bytes).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VertexPositionColorTexture : IVertexType
{
    /// <summary>The position.</summary>
    public Vector3 Position;

    /// <summary>The colour.</summary>
    public Color Color;

    /// <summary>The texture coordinates.</summary>
    public Vector2 TextureCoordinate;

    /// <summary>The layout of this vertex.</summary>
    public static readonly VertexDeclaration VertexDeclaration = new(
        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
        new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0),
        new VertexElement(16, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0));

    /// <summary>A vertex from its fields.</summary>
    public VertexPositionColorTexture(Vector3 position, Color color, Vector2 textureCoordinate)
    {
        Position = position;
        Color = color;
        TextureCoordinate = textureCoordinate;
    }

    readonly VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;
}
