namespace TelreLin.Content.Magicka;

/// <summary>
/// Spawns a new character.
/// </summary>
public sealed record SpawnEvent(string CharacterType, string IdleAnimation, string SpawnAnimation, float Health, Order Order, ReactTo ReactTo, Order Reaction, float Rotation, Microsoft.Xna.Framework.Vector3 Offset) : EventContent();
