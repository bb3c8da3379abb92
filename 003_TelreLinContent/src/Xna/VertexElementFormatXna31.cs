namespace TelreLin.Content.Xna;

/// <summary>
/// A vertex element's data type as XNA 3.1 numbered it (the Direct3D 9 declaration types), the
/// numbers Magicka's vertex declarations carry; the engine maps them to FNA's where it draws.
/// </summary>
public enum VertexElementFormatXna31 : byte
{
    Single = 0,
    Vector2 = 1,
    Vector3 = 2,
    Vector4 = 3,
    Color = 4,
    Byte4 = 5,
    Short2 = 6,
    Short4 = 7,
    Rgba32 = 8,
    NormalizedShort2 = 9,
    NormalizedShort4 = 10,
    Rg32 = 11,
    Rgba64 = 12,
    UInt101010 = 13,
    Normalized101010 = 14,
    HalfVector2 = 15,
    HalfVector4 = 16,
    /// <summary>No data; marks an unused element.</summary>
    Unused = 17,
}
