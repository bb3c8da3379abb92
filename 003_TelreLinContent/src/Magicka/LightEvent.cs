namespace TelreLin.Content.Magicka;

/// <summary>
/// Spawns a dynamic light.
/// </summary>
public sealed record LightEvent(PointLightContent Light) : EventContent();
