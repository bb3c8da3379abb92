// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>The pixel formats of textures and render targets, in XNA's order.</summary>
public enum SurfaceFormat
{
    /// <summary>Four unsigned bytes R, G, B, A.</summary>
    Color,

    /// <summary>16 bits: 5 red, 6 green, 5 blue.</summary>
    Bgr565,

    /// <summary>16 bits: 5 per colour, 1 alpha.</summary>
    Bgra5551,

    /// <summary>16 bits: 4 per channel.</summary>
    Bgra4444,

    /// <summary>Block compression, 8 bytes per 4x4 block.</summary>
    Dxt1,

    /// <summary>Block compression with explicit alpha, 16 bytes per block.</summary>
    Dxt3,

    /// <summary>Block compression with interpolated alpha, 16 bytes per block.</summary>
    Dxt5,

    /// <summary>Two signed bytes in -1..1.</summary>
    NormalizedByte2,

    /// <summary>Four signed bytes in -1..1.</summary>
    NormalizedByte4,

    /// <summary>10 bits per colour, 2 alpha.</summary>
    Rgba1010102,

    /// <summary>Two unsigned 16-bit channels.</summary>
    Rg32,

    /// <summary>Four unsigned 16-bit channels.</summary>
    Rgba64,

    /// <summary>One alpha byte.</summary>
    Alpha8,

    /// <summary>One 32-bit float.</summary>
    Single,

    /// <summary>Two 32-bit floats.</summary>
    Vector2,

    /// <summary>Four 32-bit floats.</summary>
    Vector4,

    /// <summary>One 16-bit float.</summary>
    HalfSingle,

    /// <summary>Two 16-bit floats.</summary>
    HalfVector2,

    /// <summary>Four 16-bit floats.</summary>
    HalfVector4,

    /// <summary>A blendable high-range format (four 16-bit floats here).</summary>
    HdrBlendable,
}
