namespace TelreLin.Content.Magicka;

/// <summary>
/// Spawns a new item.
/// </summary>
public sealed record SpawnItemEvent(string Item) : EventContent();
