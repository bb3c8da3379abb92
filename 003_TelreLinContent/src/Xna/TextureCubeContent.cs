using System.Collections.Generic;

namespace TelreLin.Content.Xna;

/// <summary>
/// Cube texture; each face holds raw byte data per mipmap level.
/// </summary>
public sealed record TextureCubeContent(
    SurfaceFormatXna31 Format,
    int Size,
    IReadOnlyList<IReadOnlyList<byte[]>> Faces);
