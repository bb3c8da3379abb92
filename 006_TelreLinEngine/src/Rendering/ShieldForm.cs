namespace TelreLin.Engine.Rendering;

/// <summary>
/// The mesh and technique a spell shield draws with: a wall uses the wall mesh, a sphere and a
/// disc the sphere mesh (a disc is the sphere cut by its minimum dot).
/// </summary>
public enum ShieldForm
{
    /// <summary>A whole sphere around its caster.</summary>
    Sphere,

    /// <summary>A part of the sphere facing one way.</summary>
    Disc,

    /// <summary>A curved wall.</summary>
    Wall,
}
