using System.Collections.Generic;

namespace TelreLin.Content.Xna;

/// <summary>
/// 2D texture with its surface format, dimensions and raw byte data per mipmap level.
/// </summary>
public sealed record Texture2DContent(
    SurfaceFormatXna31 Format,
    int Width,
    int Height,
    IReadOnlyList<byte[]> Levels);
