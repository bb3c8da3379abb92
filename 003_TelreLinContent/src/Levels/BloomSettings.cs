namespace TelreLin.Content.Levels;

/// <summary>A scene's bloom: the brightness above which light glows, how strongly, and how far it is blurred.</summary>
public sealed record BloomSettings(float Threshold, float Multiplier, float Blur);
