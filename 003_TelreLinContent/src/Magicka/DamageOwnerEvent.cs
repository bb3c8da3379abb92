namespace TelreLin.Content.Magicka;

/// <summary>
/// Does damage to the owner.
/// </summary>
/// <param name="Damage">The damage to deal.</param>
/// <param name="VelocityBased">Whether the damage is based on velocity.</param>
public sealed record DamageOwnerEvent(DamageContent Damage, bool VelocityBased) : EventContent();
