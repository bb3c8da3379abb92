using Microsoft.Xna.Framework;

namespace TelreLin.Content.Levels;

/// <summary>
/// A scene's distance fog: it begins at <paramref name="Start"/> and is full at
/// <paramref name="End"/>, in the fog's color (alpha its strength).
/// </summary>
public sealed record FogSettings(float Start, float End, Vector4 Color);
