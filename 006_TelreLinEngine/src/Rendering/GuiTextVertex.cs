using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TelreLin.Engine.Rendering;

/// <summary>
/// One corner of a GUI quad as the <c>GuiText</c> effect reads it: a screen position in pixels,
/// an atlas coordinate and a colour. Positions stay two-dimensional because the effect's
/// <c>TransformToScreen</c> takes pixels straight to clip space.
/// </summary>
/// <param name="Position">The corner, in pixels from the top left.</param>
/// <param name="TextureCoordinate">The atlas coordinate sampled at the corner.</param>
/// <param name="Colour">The corner's colour, multiplied with the texel and the effect's colour.</param>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly record struct GuiTextVertex(Vector2 Position, Vector2 TextureCoordinate, Vector4 Colour) : IVertexType
{
    /// <summary>
    /// The layout the effect's vertex shader declares: 8 bytes of position, 8 of texture
    /// coordinate, then 16 of colour, 32 a vertex.
    /// </summary>
    public static readonly VertexDeclaration VertexDeclaration = new(
        new VertexElement(0, VertexElementFormat.Vector2, VertexElementUsage.Position, 0),
        new VertexElement(8, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
        new VertexElement(16, VertexElementFormat.Vector4, VertexElementUsage.Color, 0));

    /// <inheritdoc />
    VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;
}
