using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Text;

/// <summary>One glyph quad: its corners in layout space, its atlas UVs and its colour.</summary>
public readonly record struct TextQuad(Vector2 TopLeft, Vector2 BottomRight, Vector2 UvTopLeft, Vector2 UvBottomRight, Vector4 Colour);
