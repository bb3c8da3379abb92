namespace TelreLin.Content.Magicka;

/// <summary>
/// Spawns a new magick.
/// </summary>
public sealed record SpawnMagickEvent(string Magick) : EventContent();
