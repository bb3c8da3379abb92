using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Hud;

/// <summary>
/// One glyph to draw: a source rectangle and a pixel offset.
/// </summary>
public readonly record struct ClipPiece(Rectangle Source, Vector2 Offset, char Letter = '\0');
