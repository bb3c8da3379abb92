namespace TelreLin.Content.Levels;

/// <summary>A scene's rim light on characters: its strength, the power of its falloff and its bias.</summary>
public sealed record RimLightSettings(float Glow, float Power, float Bias);
