namespace TelreLin.Content.Levels;

/// <summary>A scene's color filter: the factors applied to the picture's brightness, contrast and saturation, 1 for none.</summary>
public sealed record FilterSettings(float Brightness, float Contrast, float Saturation);
