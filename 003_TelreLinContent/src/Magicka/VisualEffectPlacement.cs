using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

/// <summary>
/// Represents a placement of a visual effect.
/// </summary>
/// <param name="Id">Effect identifier.</param>
/// <param name="Position">World-space position.</param>
/// <param name="Forward">Forward direction vector.</param>
/// <param name="Range">Effect range parameter.</param>
/// <param name="Effect">Visual effect template name.</param>
public sealed record VisualEffectPlacement(string Id, Vector3 Position, Vector3 Forward, float Range, string Effect);
