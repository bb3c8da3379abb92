using Microsoft.Xna.Framework;

namespace TelreLin.Content.Levels;

/// <summary>A scene's sky: the texture's content path, resolved against the scene file, and its tint.</summary>
public sealed record SkyMapSettings(string Texture, Vector3 Color);
