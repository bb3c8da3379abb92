// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The data format of one vertex element.</summary>
public enum VertexElementFormat
{
    /// <summary>One float.</summary>
    Single,

    /// <summary>Two floats.</summary>
    Vector2,

    /// <summary>Three floats.</summary>
    Vector3,

    /// <summary>Four floats.</summary>
    Vector4,

    /// <summary>Four unsigned bytes, normalized.</summary>
    Color,

    /// <summary>Four unsigned bytes.</summary>
    Byte4,

    /// <summary>Two signed shorts.</summary>
    Short2,

    /// <summary>Four signed shorts.</summary>
    Short4,

    /// <summary>Two signed shorts, normalized.</summary>
    NormalizedShort2,

    /// <summary>Four signed shorts, normalized.</summary>
    NormalizedShort4,

    /// <summary>Two half floats.</summary>
    HalfVector2,

    /// <summary>Four half floats.</summary>
    HalfVector4,
}
