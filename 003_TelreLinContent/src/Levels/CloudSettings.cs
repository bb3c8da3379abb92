/*
 * Immutable cloud values: intensity, scale and movement vectors, optional texture, world-relative
 * flag.
 */
namespace TelreLin.Content.Levels;

using Microsoft.Xna.Framework;

public sealed record CloudSettings(float Intensity, Vector2 Scale, Vector2 Movement, string? Texture, bool WorldRelative);
