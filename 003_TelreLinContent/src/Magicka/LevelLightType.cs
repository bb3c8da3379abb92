namespace TelreLin.Content.Magicka;

/// <summary>The kind of a level model's light, stored as a 32-bit number.</summary>
public enum LevelLightType
{
    /// <summary>Shines in every direction from its position, out to its range.</summary>
    Point,
    /// <summary>Shines along its direction everywhere, like the sun.</summary>
    Directional,
    /// <summary>Shines along its direction within its cutoff angle, from its position.</summary>
    Spot,
}
