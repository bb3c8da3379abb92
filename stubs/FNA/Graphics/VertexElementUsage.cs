// A stand-in for FNA (the XNA 4.0 framework): only the members the project calls.
namespace Microsoft.Xna.Framework.Graphics;

/// <summary>What a vertex element means to the shader.</summary>
public enum VertexElementUsage
{
    /// <summary>A position.</summary>
    Position,

    /// <summary>A colour.</summary>
    Color,

    /// <summary>Texture coordinates.</summary>
    TextureCoordinate,

    /// <summary>A normal.</summary>
    Normal,

    /// <summary>A binormal.</summary>
    Binormal,

    /// <summary>A tangent.</summary>
    Tangent,

    /// <summary>Skinning bone indices.</summary>
    BlendIndices,

    /// <summary>Skinning weights.</summary>
    BlendWeight,

    /// <summary>A depth.</summary>
    Depth,

    /// <summary>A fog value.</summary>
    Fog,

    /// <summary>A point size.</summary>
    PointSize,

    /// <summary>A sampler index.</summary>
    Sample,

    /// <summary>A tessellation factor.</summary>
    TessellateFactor,
}
