namespace TelreLin.Content.Magicka;

/// <summary>
/// Spawns a new missile.
/// </summary>
public sealed record SpawnMissileEvent(string Type, Microsoft.Xna.Framework.Vector3 Velocity, bool Facing) : EventContent();
