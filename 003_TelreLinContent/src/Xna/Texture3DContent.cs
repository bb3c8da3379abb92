using System.Collections.Generic;

namespace TelreLin.Content.Xna;

/// <summary>
/// 3D volume texture with its surface format, dimensions and raw byte data per mipmap level.
/// </summary>
public sealed record Texture3DContent(
    SurfaceFormatXna31 Format,
    int Width,
    int Height,
    int Depth,
    IReadOnlyList<byte[]> Levels);
