namespace TelreLin.Engine.Rendering;

/// <summary>
/// The textured rows a beam draws along its length, one bit each. <see cref="BeamDrawing.Rows"/>
/// gives the sheet row of those the beam sheet holds; a set bit without a sheet row draws nothing.
/// </summary>
[Flags]
public enum BeamRows
{
    /// <summary>The glow at the beam's start.</summary>
    StartGlow = 1 << 0,

    /// <summary>The lightning row.</summary>
    Lightning = 1 << 1,

    /// <summary>The fire row.</summary>
    Fire = 1 << 2,

    /// <summary>The ice row.</summary>
    Ice = 1 << 3,

    /// <summary>The healing row.</summary>
    Healing = 1 << 4,

    /// <summary>The shield row.</summary>
    Shield = 1 << 5,

    /// <summary>A water element carried by the beam.</summary>
    Water = 1 << 6,

    /// <summary>A cold element carried by the beam.</summary>
    Cold = 1 << 7,

    /// <summary>A steam element carried by the beam.</summary>
    Steam = 1 << 8,

    /// <summary>A poison element carried by the beam.</summary>
    Poison = 1 << 9,
}
