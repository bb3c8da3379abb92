namespace TelreLin.Content.Magicka;

/// <summary>
/// Casts a magick.
/// </summary>
/// <param name="Magick">The magick to cast.</param>
/// <param name="Elements">The elements to cast the magick from.</param>
public sealed record CastMagickEvent(string Magick, IReadOnlyList<Elements> Elements) : EventContent();
