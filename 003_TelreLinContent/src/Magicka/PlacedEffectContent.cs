using Microsoft.Xna.Framework;

namespace TelreLin.Content.Magicka;

/// <summary>
/// An effect placed at a specific transform.
/// References the effect by its name string.
/// </summary>
public sealed record PlacedEffectContent(
    string Effect,
    Matrix Transform);
