namespace TelreLin.Content.Xna;

/// <summary>
/// What a vertex element means, as XNA 3.1 numbered it (the Direct3D 9 declaration usages), the
/// numbers Magicka's vertex declarations and shader inputs carry; the engine maps them to FNA's.
/// </summary>
public enum VertexElementUsageXna31 : byte
{
    Position = 0,
    BlendWeight = 1,
    BlendIndices = 2,
    Normal = 3,
    PointSize = 4,
    TextureCoordinate = 5,
    Tangent = 6,
    Binormal = 7,
    TessellateFactor = 8,
    // 9 is Direct3D's transformed position, which XNA 3.1 leaves out.
    Color = 10,
    Fog = 11,
    Depth = 12,
    Sample = 13,
}
