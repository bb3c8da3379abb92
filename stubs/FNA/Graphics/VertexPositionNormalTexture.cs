// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics;

/// <summary>A vertex with a position, a normal and texture coordinates (32 bytes).</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct VertexPositionNormalTexture : IVertexType
{
    /// <summary>The position.</summary>
    public Vector3 Position;

    /// <summary>The normal.</summary>
    public Vector3 Normal;

    /// <summary>The texture coordinates.</summary>
    public Vector2 TextureCoordinate;

    /// <summary>The layout of this vertex.</summary>
    public static readonly VertexDeclaration VertexDeclaration = new(
        new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
        new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.Normal, 0),
        new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0));

    /// <summary>A vertex from its fields.</summary>
    public VertexPositionNormalTexture(Vector3 position, Vector3 normal, Vector2 textureCoordinate)
    {
        Position = position;
        Normal = normal;
        TextureCoordinate = textureCoordinate;
    }

    readonly VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;
}
