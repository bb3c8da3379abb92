namespace TelreLin.Engine.Rendering;

/// <summary>
/// Which pass the opaque batches are drawn for; each picks its own technique of every material.
/// </summary>
public enum OpaqueKind
{
    /// <summary>The G-buffer: colour, normals and depth, lit afterwards.</summary>
    GBuffer,

    /// <summary>Depth alone, laid down before the scene.</summary>
    Depth,

    /// <summary>Depth from the light's view, into a shadow map.</summary>
    Shadow,
}
