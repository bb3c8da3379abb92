namespace TelreLin.Engine.Rendering;

/// <summary>
/// What kind of level light rides an animating part, and so which of the level's lists
/// <see cref="PartLight.Light"/> indexes.
/// </summary>
public enum PartLightKind
{
    /// <summary>A point light, by its index among the level's point lights.</summary>
    Point,

    /// <summary>A spot light, by its index among the level's spot lights.</summary>
    Spot,

    /// <summary>The level's sun, turned by the part.</summary>
    Sun,
}
