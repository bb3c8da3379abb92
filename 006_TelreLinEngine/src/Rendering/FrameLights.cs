using Microsoft.Xna.Framework;

namespace TelreLin.Engine.Rendering;

/// <summary>The placed lights a viewpoint adds to the level's own: its point lights, its
/// spot lights, and, when something turns it, the sun's direction</summary>
/// <param name="Points">The point lights added</param>
/// <param name="Spots">The spot lights added</param>
/// <param name="SunDirection">The sun's direction, when this viewpoint swings it; <see
/// langword="null"/> to keep the level's own</param>
public sealed record FrameLights(
    IReadOnlyList<PointLighting> Points,
    IReadOnlyList<SpotLighting> Spots,
    Vector3? SunDirection = null)
{
    /// <summary>The level's sun, turned where this viewpoint's carrier faces—or untouched
    /// when it does not swing the sun</summary>
    /// <param name="level">The sun the viewpoint's scheme sets</param>
    public DirectionalLighting Sun(DirectionalLighting level) =>
        SunDirection is { } direction ? level with { Direction = direction } : level;
}
